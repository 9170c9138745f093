/*
 * Turns ground-effect simulation events into persistent scene visuals, one per ground effect id.
 * Each frame, LateUpdate subscribes HandleEvents to the current event source, with the gallery
 * source taking precedence over the runner. It then drains the runner's late-arrival queues,
 * advances all clocks and rebuilds any visual whose viewer colour role or art set changed. Spawns
 * create a FixtureVisual in _active, and erosion events grow its ErasedCells before a redraw. On
 * expiry a visual with a class body or mud patch moves to _residual to fade; any other visual is
 * destroyed at once. RebuildVisual is the single redraw path for the footprint decal, the optional
 * class body and the mudsnare mud patch; ApplyMud animates that patch on every advance.
 */
using System.Collections.Generic;
using Zalrotro.Presentation.Runtime.Vfx;
using Zalrotro.Simulation;
using Zalrotro.Simulation.Events;
using Zalrotro.Simulation.Grid;
using UnityEngine;

namespace Zalrotro.Presentation.Runtime
{
    /// <summary>
    /// The data-driven generic dispatcher for persistent ground-effect fixtures. It draws a
    /// footprint decal (fill + team edge) for every handled skill id, hands class fixture bodies
    /// their context, and owns the mud patch (body liquid, bubbles, trample ripples) for the
    /// mudsnare skill.
    ///
    /// Lifecycle events produce presentation state keyed by <c>GroundEffectId</c>. The late
    /// update owns the per-frame advance/rebuild loop.
    /// </summary>
    public sealed class GenericGroundEffectVisualsController : MonoBehaviour
    {
        /// <summary>
        /// Spawns are filtered with List.Contains against this list in both HandleEvents and
        /// HandleLateArrival. An id missing here gets no visual, so its later expiry, erosion-seed
        /// and blocked-hit events find nothing to act on.
        /// </summary>
        [Tooltip("The data-driven set of skill ids this draws a persistent fixture for — see "
            + "VfxGroundEffectVisibility.GroundFixtureSkillIds. Empty by default; every real caller "
            + "assigns it.")]
        public List<string> handledSkillIds = new List<string>();
        /// <summary>
        /// Serves as the event source only when galleryEventSource is null, but its late-arrival
        /// queues are drained every LateUpdate whenever it is set.
        /// </summary>
        [Tooltip("Assigned by the editor scene-builder script.")]
        public SimulationRunner simulationRunner;
        /// <summary>
        /// When non-null it wins over the runner; assigning or clearing it moves the EventsDrained
        /// subscription on the next LateUpdate.
        /// </summary>
        public IVfxEventSource galleryEventSource;

        /// <summary>
        /// Copied into each body context at creation and again on every rebuild, so reassigning it
        /// reaches existing bodies at their next rebuild.
        /// </summary>
        [Tooltip("Class VFX pre/03: handed to class fixture bodies (FixtureBodyContext.CameraRig). Optional; bodies fall back to Camera.main.")]
        public CameraRigController cameraRig;

        /// <summary>
        /// Added to the sampled surface top for fill quads and mud body slices; ripples sit a
        /// further 0.015 above this.
        /// </summary>
        public float fillHeightAboveGround = 0.02f;
        public float edgeHeightAboveGround = 0.03f;
        /// <summary>
        /// Default edge thickness; a mud-art visual uses 0.08 instead, and a visual with a body
        /// uses the body's own value.
        /// </summary>
        public float edgeThicknessCells = 0.14f;

        /// <summary>
        /// These ids are compared with string equality: nullGround triggers replacement and erosion
        /// on spawn, and mudsnare gets the mud patch plus a 0.35 s late-start offset.
        /// </summary>
        private const string NullGroundSkillId = "nullGround";
        private const string MudsnareSkillId = "mudsnare";
        /// <summary>
        /// Divisors that turn a wanted content size into a sprite scale; for example a ripple
        /// diameter of 1 cell gives a scale of 1/0.895 ≈ 1.117 on x and 1/0.641 ≈ 1.560 on y.
        /// </summary>
        private const float BubbleContentFractionX = 906f / 1000f;
        private const float RippleContentFractionX = 895f / 1000f;
        private const float RippleContentFractionY = 641f / 1000f;

        // The mud body renders under all other ground geometry.
        private const int MudPatchSorting = -6;
        // Trample ripples draw between the two.
        private const int MudRippleSorting = -5;
        // Ground-contact bubbles draw in front of the body liquid.
        private const int MudBubbleSorting = -1;
        // Bubble pivots sit near the bottom of each sprite so a bubble stays anchored to the
        // ground when it switches between frames.
        private static readonly float[] BubblePivotY = { 0.195f, 0.215f, 0.140f }; // 195.0, 215.0, 140.0 /1000

        // Bubble sprite slots in MudPatch.BubbleSprites; slot 2 is the pop frame.
        private static readonly string[] BubbleFiles = { "bubble_0.png", "bubble_1.png", "bubble_pop.png" };

        /// <summary>
        /// Lets repeated mud rebuilds reuse one Sprite per identical (texture, rect, pivot, ppu)
        /// slice; entries are never removed, and GetMudSlice recreates any entry whose Sprite has
        /// been destroyed.
        /// </summary>
        private readonly Dictionary<(int TextureId, Rect Rect, Vector2 Pivot, float Ppu), Sprite> _mudSliceCache =
            new Dictionary<(int, Rect, Vector2, float), Sprite>();

        /// <summary>
        /// Live visuals keyed by GroundEffectId; there is at most one per id because spawns for an
        /// id already present are ignored.
        /// </summary>
        private readonly Dictionary<int, FixtureVisual> _active = new Dictionary<int, FixtureVisual>();
        /// <summary>
        /// Scratch list so _active is not modified while it is being enumerated; cleared before
        /// each use.
        /// </summary>
        private readonly List<int> _toRemove = new List<int>();
        /// <summary>
        /// Visuals already taken out of _active that are fading out; they no longer receive
        /// erosion, blocked hits or identity rebuilds.
        /// </summary>
        private readonly List<FixtureVisual> _residual = new List<FixtureVisual>();

        // Whichever source is driving this frame (gallery source if assigned, else the runner)
        // owns the subscription.
        private IVfxEventSource _subscribedSource;

        /// <summary>
        /// Terrain surface top for a cell, via the subscribed source. Null source → 0f.
        /// </summary>
        private float SurfaceTopOf(Cell cell) => _subscribedSource?.SampleSurfaceTop(cell) ?? 0f;

        /// <summary>
        /// Unity's overloaded == makes a destroyed runner count as null here, so a destroyed runner
        /// yields no source rather than a dead reference.
        /// </summary>
        private IVfxEventSource ResolveSource()
        {
            if (galleryEventSource != null)
                return galleryEventSource;
            if (simulationRunner == null)
                return null;
            return simulationRunner;
        }

        /// <summary>
        /// Unhooks the handler so the source's event no longer calls into this destroyed component.
        /// </summary>
        private void OnDestroy()
        {
            if (_subscribedSource != null)
                _subscribedSource.EventsDrained -= HandleEvents;
        }

        /// <summary>
        /// Order matters: resubscribe, drain late queues, advance clocks, then check identities, so
        /// visuals created from late arrivals get their spawn tick in this same frame.
        /// </summary>
        private void LateUpdate()
        {
            IVfxEventSource source = ResolveSource();
            // Plain reference comparison sidesteps Unity's equality override. Unhooking the old
            // source before hooking the new one ensures a single drain never invokes HandleEvents
            // twice.
            if (!ReferenceEquals(source, _subscribedSource))
            {
                if (_subscribedSource != null)
                    _subscribedSource.EventsDrained -= HandleEvents;
                _subscribedSource = source;
                if (_subscribedSource != null)
                    _subscribedSource.EventsDrained += HandleEvents;
            }

            // Always drain late arrivals, deferred erosion seeds and late removals from the live
            // runner, whether or not fixture events arrived this frame.
            if (simulationRunner != null)
            {
                // The queued timestamp is discarded; the start offset comes from the skill id in
                // HandleLateArrival. Arrivals are drained first so that seeds and removals for
                // those ids in this frame find their visuals.
                foreach ((GroundEffectSpawnedEvent spawned, double _) in simulationRunner.DrainLateGroundEffectArrivals())
                    HandleLateArrival(_subscribedSource, spawned);
                foreach ((int id, IReadOnlyList<Cell> cells) in simulationRunner.DrainLateGroundEffectErasedCellSeeds())
                    HandleLateErasedCellSeed(id, cells);
                foreach (int id in simulationRunner.DrainLateGroundEffectRemovals())
                    HandleLateRemoval(id);
            }

            // Runs even when _active is empty, so residual fades still finish and get destroyed.
            Advance(Time.deltaTime);

            // Identity checks need the source's viewer context, so they are skipped without a
            // source.
            if (_active.Count == 0 || _subscribedSource == null)
                return;
            // RebuildVisual does not add or remove dictionary entries, so rebuilding while
            // enumerating _active.Values is allowed.
            foreach (FixtureVisual visual in _active.Values)
            {
                // Rebuild when the owner's viewer-relative colour role or the selected art set changes.
                VfxViewerColorRole resolvedRole = VfxViewerColorResolver.Resolve(visual.OwnerTeam, _subscribedSource.ViewerContext);
                CastVisualIdentity currentIdentity = new CastVisualIdentity(
                    visual.SkillId, resolvedRole, VfxArtSetService.SelectedArtSet);
                // Storing the new identity before rebuilding makes RebuildVisual pick up the new
                // rim role for the edge colour.
                if (CastVisualIdentity.NeedsRebuild(visual.Identity, currentIdentity))
                {
                    visual.Identity = currentIdentity;
                    RebuildVisual(visual);
                }
            }
        }

        /// <summary>
        /// Events are handled in list order; anything not matched by the switch is ignored.
        /// </summary>
        private void HandleEvents(IReadOnlyList<ISimEvent> events)
        {
            foreach (ISimEvent gameEvent in events)
            {
                switch (gameEvent)
                {
                    case GroundEffectSpawnedEvent spawned:
                        // An unhandled skill never enters _active, so later events carrying its id
                        // fall through as no-ops.
                        if (!handledSkillIds.Contains(spawned.SkillId))
                            break;
                        HandleSpawned(spawned);
                        break;
                    case GroundEffectExpiredEvent expired:
                        // Expiry for an id that is unknown or already expired does nothing.
                        if (!_active.TryGetValue(expired.GroundEffectId, out FixtureVisual expiredVisual))
                            break;
                        // Removing first means later events with this id are ignored, and a fresh
                        // spawn with the same id would build a new visual while the old one fades.
                        _active.Remove(expired.GroundEffectId);
                        BeginResidualOrDestroy(expiredVisual);
                        break;
                    case GroundAreaErasedEvent erased:
                        // Applies to every active visual regardless of owner or skill; a null cell
                        // set means nothing is erased.
                        ApplyErosion(GroundEffectClipping.ErasingCellsFor(erased));
                        break;
                    case GroundEffectBlockedHitEvent blocked:
                        // Body-owned: the body itself decides how to react.
                        RouteBlockedHit(blocked);
                        break;
                    // A world reset tears everything down immediately, including residual visuals
                    // that are still fading.
                    case WorldResetEvent _:
                        ClearAll();
                        break;
                }
            }
        }

        /// <summary>
        /// Hands the fixture body the blocked hit plus the attacker's world position (when the
        /// source can resolve it).
        /// </summary>
        private void RouteBlockedHit(GroundEffectBlockedHitEvent blocked)
        {
            // Decal-only and mud-only fixtures have no body, so blocked hits on them are dropped.
            if (!_active.TryGetValue(blocked.GroundEffectId, out FixtureVisual visual) || visual.Body == null)
                return;
            Vector3? attackerWorld = null;
            // attackerWorld stays null when there is no source or the attacker's position cannot
            // be resolved; otherwise its height is the sampled terrain height at the attacker's
            // cell position.
            if (_subscribedSource != null && _subscribedSource.TryGetRenderPosition(blocked.AttackerId, out Vec2 attackerCell))
                attackerWorld = GridWorldMapping.CellPositionToWorld(attackerCell, _subscribedSource.SampleTerrainHeight(attackerCell));
            visual.Body.OnBlockedHit(blocked, attackerWorld);
        }

        private void HandleSpawned(GroundEffectSpawnedEvent spawned)
        {
            // A repeat spawn for a live id keeps the existing visual and its clock untouched.
            if (_active.ContainsKey(spawned.GroundEffectId))
                return;

            // Null Ground duplicate-erase rule.
            if (spawned.SkillId == NullGroundSkillId)
            {
                // The new nullGround visual is not yet in _active, so it neither replaces itself
                // here nor gets eroded by its own spawn in ApplyErosionFor.
                _toRemove.Clear();
                foreach (KeyValuePair<int, FixtureVisual> pair in _active)
                {
                    FixtureVisual existing = pair.Value;
                    if (GroundEffectClipping.ShouldFullyReplace(existing.OwnerId, existing.SkillId, spawned.OwnerId, spawned.SkillId))
                        _toRemove.Add(pair.Key);
                }
                // Replaced visuals are destroyed immediately with no fade, in a second pass after
                // enumeration ends.
                foreach (int id in _toRemove)
                {
                    DestroyVisual(_active[id]);
                    _active.Remove(id);
                }
                ApplyErosionFor(spawned);
            }
            CreateVisual(spawned);
        }

        /// <summary>
        /// The erased set is computed per visual from the spawn plus that visual's skill and full
        /// footprint; a null result leaves the visual as it is and skips its rebuild.
        /// </summary>
        private void ApplyErosionFor(GroundEffectSpawnedEvent spawned)
        {
            foreach (FixtureVisual visual in _active.Values)
            {
                HashSet<Cell> erasing = GroundEffectClipping.ErasingCellsForFixture(
                    spawned, visual.SkillId, visual.FullFootprint);
                if (erasing == null)
                    continue;
                // ErasedCells only ever grows, so an erased cell stays hidden for the life of the
                // visual.
                visual.ErasedCells.UnionWith(erasing);
                RebuildVisual(visual);
            }
        }

        /// <summary>
        /// Shared erosion write: unions <paramref name="erasingCells"/> into every active visual's
        /// <c>ErasedCells</c> + rebuilds. Null = no-op.
        /// </summary>
        private void ApplyErosion(HashSet<Cell> erasingCells)
        {
            if (erasingCells == null)
                return;
            // Every active visual is rebuilt, even when the union added no new cells.
            foreach (FixtureVisual visual in _active.Values)
            {
                visual.ErasedCells.UnionWith(erasingCells);
                RebuildVisual(visual);
            }
        }

        /// <summary>
        /// The one redraw path, reached from creation, erosion, late erased-cell seeds and identity
        /// changes.
        /// </summary>
        private void RebuildVisual(FixtureVisual visual)
        {
            // Clear all fill/edge children but keep the mud root and the body's own root
            // (both rebuild in place).
            for (int i = visual.Root.transform.childCount - 1; i >= 0; i--)
            {
                GameObject child = visual.Root.transform.GetChild(i).gameObject;
                if (visual.Mud != null && child == visual.Mud.Root)
                    continue;
                if (visual.Body != null && child == visual.Body.Root)
                    continue;
                DestroyRoot(child);
            }

            // The rendered set is a new set equal to the full footprint minus erased cells;
            // FullFootprint itself is left unchanged.
            HashSet<Cell> renderedCells = GroundEffectClipping.Erase(visual.FullFootprint, visual.ErasedCells);
            Color color = VfxTeamColorPalette.ForRole(visual.Identity.RimRole);
            GroundEffectBodyArt.Art? bodyArt = GroundEffectBodyArt.ForSkill(visual.SkillId);
            // A skill with no body-art entry draws its fill in the no-art marker colour.
            Color tint = bodyArt.HasValue
                ? bodyArt.Value.FillTint
                : VfxStatusArt.NoArtMarkerColor;
            Sprite bodyTexture = null;
            Material bodyMaterial = GroundFootprintMarker.GetSharedDefaultMaterial();
            // Art is looked up only when a texture path exists. A missing file reverts the tint to
            // the marker colour and keeps the default material; additive blending is chosen only
            // when the art resolved.
            if (bodyArt.HasValue && bodyArt.Value.RelativeTexturePath != null)
            {
                bodyTexture = VfxStatusArt.TryResolveSprite(
                    bodyArt.Value.ExtractionFolder, bodyArt.Value.RelativeTexturePath, out bool MissingFixtureArt);
                if (MissingFixtureArt)
                    tint = VfxStatusArt.NoArtMarkerColor;
                else if (bodyArt.Value.Blend == VfxStatusArt.ArtBlendKind.Additive)
                    bodyMaterial = GroundFootprintMarker.GetSharedAdditiveMaterial();
            }
            Material edgeMaterial = GroundFootprintMarker.GetSharedDefaultMaterial();
            // Because of short-circuiting, ResolveMudArt runs only for mudsnare; it returns false
            // when the patch sprite is missing, and the visual then falls back to the normal fill.
            bool hasMudArt = visual.SkillId == MudsnareSkillId && ResolveMudArt(visual);
            bool hasBody = visual.Body != null;
            // Precedence example: a mudsnare visual with mud art uses 0.08 even if it also has a
            // body; a body visual uses its own value; anything else uses the serialized field.
            float edgeThicknessCells = hasMudArt ? 0.08f
                : hasBody ? visual.Body.TeamEdgeThicknessCells
                : this.edgeThicknessCells;
            // The fill is skipped when mud art draws the body or the body opts out; edges are
            // drawn unless a body opts out. SurfaceTopOf is passed as a delegate so each cell
            // samples its own height.
            GroundEffectDecalBuilder.BuildFillAndEdges(
                visual.Root.transform, renderedCells,
                tint, color, bodyTexture, bodyMaterial, edgeMaterial,
                fillHeightAboveGround, edgeHeightAboveGround, edgeThicknessCells, SurfaceTopOf,
                buildFill: !hasMudArt && (!hasBody || visual.Body.BuildRoFill),
                buildEdges: !hasBody || visual.Body.BuildTeamEdge);

            if (hasBody)
            {
                // The context is refreshed before Rebuild so the body sees the current source,
                // camera rig and edge colour.
                RefreshBodyContext(visual, color);
                visual.Body.Rebuild(renderedCells);
            }

            if (hasMudArt)
            {
                RebuildMudBody(visual, renderedCells);
                // New mud renderers start opaque white, so a zero-dt apply immediately restores
                // alpha, spread and bubbles for the current elapsed time.
                ApplyMud(visual, expireFade: 1f, dt: 0f, live: true);
            }
        }

        /// <summary>
        /// The mud hierarchy, bubble slots and bubble renderers are created once per visual; later
        /// calls only refresh the patch sprite and root position.
        /// </summary>
        private bool ResolveMudArt(FixtureVisual visual)
        {
            Vector2 pingPong = new Vector2(0.5f, 0.5f);
            // Centre pivot shared by the patch and ripple sprites.
            Sprite patchSprite = WarlockVfxArt.TryResolve(MudsnareSkillId, "mud_patch.png", pingPong, out bool missingPatch);
            if (patchSprite == null)
                return false;

            MudPatch mud = visual.Mud;
            if (mud == null)
            {
                mud = new MudPatch
                {
                    // A plain child container for the mud geometry.
                    Root = new GameObject("MudSnare")
                };
                // Parenting under the visual root makes the mud root one of the children
                // RebuildVisual keeps.
                mud.Root.transform.SetParent(visual.Root.transform, false);
                // The body liquid is a child of the mud root with its own transform.
                mud.BodyRoot = new GameObject("MudBody");
                mud.BodyRoot.transform.SetParent(mud.Root.transform, false);
                visual.Mud = mud;
                for (int i = 0; i < BubbleFiles.Length; i++)
                {
                    // Each bubble sprite uses a centre-x pivot with the matching BubblePivotY; a
                    // missing file leaves that slot null.
                    mud.BubbleSprites[i] = WarlockVfxArt.TryResolve(MudsnareSkillId, BubbleFiles[i],
                        new Vector2(0.5f, BubblePivotY[i]), out _);
                }

                mud.RippleSprite = WarlockVfxArt.TryResolve(MudsnareSkillId, "ripple_ring.png", pingPong, out _);
                Cell centre = visual.CenterCell;
                // The callback gets offsets from the centre cell and reports whether that cell is
                // already erased. Slots are laid out only once, so later erosion hides bubbles
                // through SlotCells in ApplyMud instead.
                mud.Slots = MudsnarePatchPhases.BubbleSlots(
                    visual.GroundEffectId, visual.FootprintRadiusCells,
                    (dx, dy) => visual.ErasedCells.Contains(new Cell(centre.X + dx, centre.Y + dy)));
                mud.SlotCells = new Cell[mud.Slots.Count];
                mud.Bubbles = new SpriteRenderer[mud.Slots.Count];
                Material bubbleMaterial = WarlockVfxLayer.MaterialFor(WarlockVfxLayer.Blend.AlphaOnTop);
                // Rounding is half-up via Floor(x + 0.5): a slot X of 1.4 maps to 1, -0.5 maps to
                // 0 and -0.6 maps to -1.
                for (int i = 0; i < mud.Slots.Count; i++)
                {
                    // Each slot is rounded to its whole cell for erosion checks; the bubble
                    // itself keeps its exact slot position.
                    mud.SlotCells[i] = new Cell(
                        centre.X + (int)Mathf.Floor(mud.Slots[i].X + 0.5f),
                        centre.Y + (int)Mathf.Floor(mud.Slots[i].Y + 0.5f));
                    // Without the first bubble frame no renderers are made; Bubbles entries stay
                    // null and ApplyMud skips them, though SlotCells are still filled.
                    if (mud.BubbleSprites[0] == null)
                        continue;
                    SpriteRenderer bubble = GroundFootprintMarker.CreateUnrotatedWithSprite(
                        "Bubble_" + i, mud.Root.transform, mud.BubbleSprites[0], Color.white, bubbleMaterial);
                    bubble.sortingOrder = MudBubbleSorting;
                    // Bubbles start hidden; ApplyMud decides visibility on every apply.
                    bubble.enabled = false;
                    mud.Bubbles[i] = bubble;
                }
            }

            mud.PatchSprite = patchSprite;
            // The root sits at height 0, so child heights built from surface tops are absolute
            // world heights.
            mud.CentreWorld = GridWorldMapping.CellCenterToWorld(visual.CenterCell, 0f);
            mud.Root.transform.position = new Vector3(mud.CentreWorld.x, 0f, mud.CentreWorld.z);
            return true;
        }

        /// <summary>
        /// Rebuilds the mud body. A full, un-eroded footprint on level terrain is ONE sprite;
        /// otherwise one cached slice of the patch texture is drawn per rendered cell, each at
        /// its own surface height. Identical (texture, rect, pivot, ppu) keys share a sprite.
        /// </summary>
        private void RebuildMudBody(FixtureVisual visual, HashSet<Cell> renderedCells)
        {
            MudPatch mud = visual.Mud;
            // Old slices are destroyed before the list is cleared, so no stale renderer stays in
            // Body.
            for (int i = mud.BodyRoot.transform.childCount - 1; i >= 0; i--)
                DestroyRoot(mud.BodyRoot.transform.GetChild(i).gameObject);
            mud.Body.Clear();
            // A copy of the rendered cells that StepRipples uses to decide which cells can trigger
            // ripples.
            mud.LiveCells = new HashSet<Cell>(renderedCells);

            var surfaceTops = new Dictionary<Cell, float>();
            // Heights are sampled over the full footprint, including erased cells, so the
            // level-terrain test sees the whole patch.
            foreach (Cell cell in visual.FullFootprint)
                surfaceTops[cell] = SurfaceTopOf(cell);

            float canvasCells = MudsnarePatchPhases.PatchCanvasCells(visual.FootprintRadiusCells);
            Material material = GroundFootprintMarker.GetSharedDefaultMaterial();
            // For example, a footprint of 13 cells with one erased renders 12 cells, 12 < 13, so
            // the patch is drawn per cell even on flat ground.
            bool perCell = renderedCells.Count < visual.FullFootprint.Count
                || GroundEffectVisualsController.NeedsPerCellHeight(surfaceTops);
            Cell centreCell = visual.CenterCell;

            if (!perCell)
            {
                // The single sprite sits at the centre cell's surface height and is scaled to the
                // canvas size in cells.
                SpriteRenderer fill = GroundFootprintMarker.CreateWithSprite(
                    "MudPatch", mud.BodyRoot.transform, mud.PatchSprite, Color.white, material);
                fill.transform.localPosition = new Vector3(0f, surfaceTops[centreCell] + fillHeightAboveGround, 0f);
                fill.transform.localScale = new Vector3(canvasCells, canvasCells, 1f);
                fill.sortingOrder = MudPatchSorting;
                mud.Body.Add(fill);
                return;
            }

            Texture2D texture = mud.PatchSprite.texture;
            // Texture pixels per cell, also used as pixels-per-unit so each slice spans one cell;
            // a 512-pixel texture over a 4-cell canvas gives 128.
            float cornerPx = texture.width / canvasCells;
            foreach (Cell cell in renderedCells)
            {
                Vector2Int offset = new Vector2Int(cell.X - centreCell.X, cell.Y - centreCell.Y);
                Rect rect = BlizzardGroundSlices.RectFor(offset, canvasCells, texture.width, 1f);
                // Slices with zero or negative width are skipped and leave that cell undrawn.
                if (rect.width <= 0)
                    continue;
                // The pivot is the cell's centre pixel expressed inside the slice rect. With width
                // 512, cornerPx 128 and offset x 1, the centre is at pixel 384; if rect.x is 320
                // with width 128, pivotX is 0.5.
                float pivotX = (texture.width * 0.5f + offset.x * cornerPx - rect.x) / rect.width;
                float pivotY = (texture.height * 0.5f + offset.y * cornerPx - rect.y) / rect.height;
                Sprite slice = GetMudSlice(texture, rect, new Vector2(pivotX, pivotY), cornerPx);
                SpriteRenderer fill = GroundFootprintMarker.CreateWithSprite(
                    $"MudPatch_{cell.X}_{cell.Y}", mud.BodyRoot.transform, slice, Color.white, material);
                // Local positions are in cells from the mud centre; the body root's spread scale
                // then multiplies x and z.
                fill.transform.localPosition = new Vector3(offset.x, surfaceTops[cell] + fillHeightAboveGround,
                    offset.y);
                fill.transform.localScale = new Vector3(1f, 1f, 1f);
                fill.sortingOrder = MudPatchSorting;
                mud.Body.Add(fill);
            }
        }

        private Sprite GetMudSlice(Texture2D texture, Rect rect, Vector2 pivot, float ppu)
        {
            var key = (texture.GetInstanceID(), rect, pivot, ppu);
            // Unity's null check also catches sprites destroyed since caching, and those are
            // rebuilt.
            if (_mudSliceCache.TryGetValue(key, out Sprite existing) && existing != null)
                return existing;
            // The sprite uses FullRect mesh type with zero extrusion.
            Sprite sprite = Sprite.Create(texture, rect, pivot, ppu, 0, SpriteMeshType.FullRect);
            sprite.name = $"MudSlice_{rect.x:0}_{rect.y:0}";
            _mudSliceCache[key] = sprite;
            return sprite;
        }

        /// <summary>
        /// Runs every rebuild AND every advance while a mud visual is live: the body root swells
        /// with the spread curve, the body fades with the spread alpha times the expire fade,
        /// bubbles animate per slot (hidden on eroded cells), and ripples step and age.
        /// </summary>
        private void ApplyMud(FixtureVisual visual, float expireFade, float dt, bool live)
        {
            MudPatch mud = visual.Mud;
            // Visuals without a mud patch have nothing to animate.
            if (mud == null)
                return;

            float elapsed = visual.Elapsed;
            // For example, a spread alpha of 0.8 with an expire fade of 0.5 gives 0.4.
            float alpha = MudsnarePatchPhases.SpreadAlpha(elapsed) * expireFade;
            float spread = MudsnarePatchPhases.SpreadScale(elapsed);
            // The whole body root swells on the ground plane.
            mud.BodyRoot.transform.localScale = new Vector3(spread, 1f, spread);
            // The fade drives alpha only; colour stays white so the art keeps its own RGB.
            for (int i = 0; i < mud.Body.Count; i++)
            {
                SpriteRenderer body = mud.Body[i];
                // Near-zero alpha disables the renderer instead of drawing an invisible sprite.
                body.enabled = alpha > 0.001f;
                body.color = new Color(1f, 1f, 1f, alpha);
            }

            Camera cam = Camera.main;
            // Bubbles face the main camera's rotation, or identity when there is no main camera.
            Quaternion facing = cam != null ? cam.transform.rotation : Quaternion.identity;
            float bubbleBottom = 0.10f;
            for (int i = 0; i < mud.Bubbles.Length; i++)
            {
                SpriteRenderer bubble = mud.Bubbles[i];
                if (bubble == null)
                    continue;
                MudsnarePatchPhases.BubbleFrame frame = MudsnarePatchPhases.BubbleAt(mud.Slots[i], elapsed);
                // A bubble shows only on a live patch, outside its rest phase, above 0.005 alpha
                // and on an un-eroded slot cell.
                bool visible = live
                    && frame.Phase != MudsnarePatchPhases.BubblePhase.Rest
                    && frame.Alpha > 0.005f
                    && !visual.ErasedCells.Contains(mud.SlotCells[i]);
                bubble.enabled = visible;
                if (!visible)
                    continue;
                // Pop uses frame 2; Hold, or any other phase at progress 0.5 or more, uses frame
                // 1; otherwise frame 0.
                int frameIndex = frame.Phase == MudsnarePatchPhases.BubblePhase.Pop ? 2
                    : frame.Phase == MudsnarePatchPhases.BubblePhase.Hold || frame.Progress >= 0.5f ? 1
                    : 0;
                Sprite sprite = mud.BubbleSprites[frameIndex];
                // If that frame's art is missing, the previous sprite stays.
                if (sprite != null)
                    bubble.sprite = sprite;
                MudsnarePatchPhases.BubbleSlot slot = mud.Slots[i];
                var cell = mud.SlotCells[i];
                // The bubble height samples the terrain at the slot's own cell.
                Vector3 position = new Vector3(mud.CentreWorld.x + slot.X,
                    SurfaceTopOf(cell) + bubbleBottom,
                    mud.CentreWorld.z + slot.Y);
                // For example, ContentCells of 0.5 gives a scale of 0.5 / 0.906 ≈ 0.552.
                float contentCells = frame.ContentCells / BubbleContentFractionX;
                bubble.transform.position = position;
                bubble.transform.rotation = facing;
                bubble.transform.localScale = new Vector3(contentCells, contentCells, 1f);
                bubble.color = new Color(1f, 1f, 1f, frame.Alpha);
            }

            // Once expiry starts, every ripple is hidden and marked dead, so the zero-dt advance
            // below finds none live.
            if (live)
                StepRipples(visual, dt);
            else
            {
                foreach (RippleVisual ripple in mud.Ripples)
                {
                    ripple.Live = false;
                    ripple.Renderer.enabled = false;
                }
            }
            // On a live patch, ripples spawned this step age by the same dt right away.
            AdvanceRipples(visual, live ? dt : 0f);
        }

        /// <summary>
        /// Trample ripples: displacement-triggered per living entity on a live mud cell.
        /// Dead entities and unresolved positions are skipped.
        /// </summary>
        private void StepRipples(FixtureVisual visual, float dt)
        {
            MudPatch mud = visual.Mud;
            IVfxEventSource source = _subscribedSource;
            // Without a ripple sprite, no trackers are created and no ripples spawn.
            if (source == null || mud.RippleSprite == null)
                return;
            foreach (EntitySnapshot snapshot in source.AllEntities)
            {
                if (snapshot.IsDead || !source.TryGetRenderPosition(snapshot.Id, out Vec2 currentCell))
                    continue;
                // The position is projected at height 0 and mapped back to a whole cell for the
                // LiveCells lookup and the height sample.
                Vector3 world = GridWorldMapping.CellPositionToWorld(currentCell, 0f);
                var cell = GridWorldMapping.WorldToCell(world);
                // Trackers are created lazily per entity and kept for the life of the mud patch.
                if (!mud.Trackers.TryGetValue(snapshot.Id, out MudsnarePatchPhases.RippleTracker tracker))
                {
                    tracker = new MudsnarePatchPhases.RippleTracker();
                    mud.Trackers[snapshot.Id] = tracker;
                }
                // The tracker is told whether the entity stands on a live mud cell; only a true
                // result spawns a ripple.
                if (!tracker.Step(world.x, world.z, dt, mud.LiveCells.Contains(cell)))
                    continue;
                SpawnRipple(mud, world, SurfaceTopOf(cell));
            }
        }

        private void SpawnRipple(MudPatch mud, Vector3 world, float surfaceTop)
        {
            // Ripples are pooled: the first dead one is reused, and the pool grows only when all
            // are live and never shrinks.
            RippleVisual target = null;
            foreach (RippleVisual candidate in mud.Ripples)
            {
                if (!candidate.Live)
                {
                    target = candidate;
                    break;
                }
            }
            if (target == null)
            {
                SpriteRenderer renderer = GroundFootprintMarker.CreateWithSprite(
                    "Ripple", mud.Root.transform, mud.RippleSprite, Color.white, GroundFootprintMarker.GetSharedAdditiveMaterial());
                renderer.sortingOrder = MudRippleSorting;
                target = new RippleVisual { Renderer = renderer };
                mud.Ripples.Add(target);
            }
            target.Live = true;
            target.Age = 0f;
            // Resting on the terrain top (+hairline) so rings draw above the body's fill.
            target.Renderer.transform.position = new Vector3(world.x, surfaceTop + fillHeightAboveGround + 0.015f, world.z);
        }

        /// <summary>
        /// Each live ripple ages by dt and is retired to the pool once its age reaches the ripple
        /// lifetime.
        /// </summary>
        private static void AdvanceRipples(FixtureVisual visual, float dt)
        {
            foreach (RippleVisual ripple in visual.Mud.Ripples)
            {
                if (!ripple.Live)
                    continue;
                ripple.Age += dt;
                if (ripple.Age >= MudsnarePatchPhases.RippleLifeSeconds)
                {
                    ripple.Live = false;
                    ripple.Renderer.enabled = false;
                    continue;
                }
                float diameter = MudsnarePatchPhases.RippleDiameter(ripple.Age);
                ripple.Renderer.transform.localScale = new Vector3(
                    diameter / RippleContentFractionX, diameter / RippleContentFractionY, 1f);
                // Additive ring: the grey level carries the brightness; alpha stays 1.
                float bright = Mathf.Clamp01(MudsnarePatchPhases.RippleAlpha(ripple.Age) * MudsnarePatchPhases.RippleAdditiveGain);
                ripple.Renderer.color = new Color(bright, bright, bright, 1f);
                ripple.Renderer.enabled = true;
            }
        }

        /// <summary>
        /// Counts live ripples for one active visual; unknown, residual or mud-less ids return 0.
        /// </summary>
        internal int DebugLiveRippleCount(int groundEffectId)
        {
            if (!_active.TryGetValue(groundEffectId, out FixtureVisual visual) || visual.Mud == null)
                return 0;
            int live = 0;
            foreach (RippleVisual ripple in visual.Mud.Ripples)
            {
                if (ripple.Live)
                    live++;
            }
            return live;
        }

        /// <summary>
        /// Counts enabled bubble renderers; null slots are skipped.
        /// </summary>
        internal int DebugVisibleBubbleCount(int groundEffectId)
        {
            if (!_active.TryGetValue(groundEffectId, out FixtureVisual visual) || visual.Mud == null)
                return 0;
            int visible = 0;
            foreach (SpriteRenderer bubble in visual.Mud.Bubbles)
            {
                if (bubble != null && bubble.enabled)
                    visible++;
            }
            return visible;
        }

        /// <summary>
        /// Internal so callers can drive time directly; LateUpdate passes Time.deltaTime.
        /// </summary>
        internal void Advance(float deltaSeconds)
        {
            foreach (FixtureVisual visual in _active.Values)
            {
                // Decal-only visuals have no clock-driven work.
                if (visual.Mud == null && visual.Body == null)
                    continue;
                // On the first tick Elapsed stays at its start value, for example 0.35 for a late
                // mudsnare; from the second tick on it grows by deltaSeconds.
                bool wasBorn = visual.Born;
                // First advance is the spawn tick: the clock does not move and dt is zero.
                float dt = wasBorn ? deltaSeconds : 0f;
                if (wasBorn)
                    visual.Elapsed += deltaSeconds;
                else
                    visual.Born = true;
                if (visual.Mud != null)
                    ApplyMud(visual, expireFade: 1f, dt: dt, live: true);
                // One shared clock per visual.
                if (visual.Body != null && wasBorn)
                    visual.Body.Advance(dt, visual.Elapsed);
            }

            // Reverse iteration keeps RemoveAt safe inside the loop.
            for (int i = _residual.Count - 1; i >= 0; i--)
            {
                FixtureVisual visual = _residual[i];
                visual.ExpiredFor += deltaSeconds;
                // Elapsed keeps running during the fade so the mud's spread and bubble curves
                // continue.
                visual.Elapsed += deltaSeconds;
                // With the 0.5 s default, a visual is destroyed on the first tick where ExpiredFor
                // reaches 0.5.
                float fade = visual.Body != null ? visual.Body.ExpireFadeSeconds : 0.5f;
                if (visual.ExpiredFor >= fade)
                {
                    DestroyVisual(visual);
                    _residual.RemoveAt(i);
                    continue;
                }
                if (visual.Body != null)
                    visual.Body.ApplyExpire(visual.ExpiredFor);
                else
                    ApplyMud(visual, MudsnarePatchPhases.ExpireAlpha(visual.ExpiredFor), dt: 0f, live: false);
            }
        }

        private void BeginResidualOrDestroy(FixtureVisual visual)
        {
            // A visual without a body or mud has nothing to fade and is destroyed immediately.
            if (visual.Mud == null && visual.Body == null)
            {
                DestroyRoot(visual.Root);
                return;
            }
            // Only the art root (the body's root, else the mud root) survives to fade out;
            // every other child of the visual is removed at once.
            GameObject artRoot = visual.Body != null ? visual.Body.Root : visual.Mud.Root;
            for (int i = visual.Root.transform.childCount - 1; i >= 0; i--)
            {
                GameObject child = visual.Root.transform.GetChild(i).gameObject;
                if (child != artRoot)
                    DestroyRoot(child);
            }
            // Replaces the -1 initial value, starting the fade timer.
            visual.ExpiredFor = 0f;
            _residual.Add(visual);
        }

        private void DestroyVisual(FixtureVisual visual)
        {
            // The body is torn down before the container that holds its root.
            visual.Body?.Destroy();
            DestroyRoot(visual.Root);
        }

        /// <summary>
        /// Body-owned visuals rebuild on every ground rebuild (erosion), so the context is
        /// refreshed there too — cheap, and keeps the body's view of the shared wiring current.
        /// </summary>
        private void RefreshBodyContext(FixtureVisual visual, Color edgeColor)
        {
            // Writes into the context stored on the visual at creation.
            FixtureBodyContext context = visual.BodyContext;
            context.EventSource = _subscribedSource;
            context.CameraRig = cameraRig;
            context.EdgeColor = edgeColor;
        }

        internal static void DestroyRoot(GameObject root)
        {
            if (root == null)
                return;
            // Play mode uses deferred Destroy, which completes at the end of the frame; edit mode
            // requires DestroyImmediate.
            if (Application.isPlaying)
                Object.Destroy(root);
            else
                Object.DestroyImmediate(root);
        }

        private void CreateVisual(GroundEffectSpawnedEvent spawned, float startElapsedSeconds = 0f, bool lateArrival = false)
        {
            // The footprint set may be shared with other consumers, so it is never mutated here
            // (Erase() creates fresh sets).
            HashSet<Cell> fullFootprint = GroundEffectShapeMath.BuildCellSet(spawned.CenterCell, spawned.FootprintRadiusCells, spawned.Shape);
            // The edge colour is resolved once here and reused for both the initial identity and
            // the body context.
            VfxViewerColorRole resolvedRole = VfxViewerColorResolver.Resolve(spawned.OwnerTeam, _subscribedSource.ViewerContext);
            var container = new GameObject($"GroundFixture_{spawned.SkillId}_{spawned.GroundEffectId}");
            // Containers are parented under this component, so destroying the component's object
            // also removes them.
            container.transform.SetParent(transform, false);
            var visual = new FixtureVisual
            {
                Root = container,
                GroundEffectId = spawned.GroundEffectId,
                OwnerId = spawned.OwnerId,
                SkillId = spawned.SkillId,
                OwnerTeam = spawned.OwnerTeam,
                FullFootprint = fullFootprint,
                Identity = new CastVisualIdentity(spawned.SkillId, resolvedRole, VfxArtSetService.SelectedArtSet),
                CenterCell = spawned.CenterCell,
                FootprintRadiusCells = spawned.FootprintRadiusCells,
                DurationSeconds = spawned.DurationSeconds,
                Shape = spawned.Shape,
                Elapsed = startElapsedSeconds,
            };
            var context = new FixtureBodyContext
            {
                EventSource = _subscribedSource,
                CameraRig = cameraRig,
                GroundEffectId = spawned.GroundEffectId,
                OwnerId = spawned.OwnerId,
                OwnerTeam = spawned.OwnerTeam,
                SkillId = spawned.SkillId,
                CenterCell = spawned.CenterCell,
                FootprintRadiusCells = spawned.FootprintRadiusCells,
                DurationSeconds = spawned.DurationSeconds,
                Shape = spawned.Shape,
                Parent = container.transform,
                SurfaceTop = SurfaceTopOf,
                // Same resolved colour the decal uses, so the body reads a valid edge colour
                // from its first frame.
                EdgeColor = VfxTeamColorPalette.ForRole(resolvedRole),
            };
            // The factory may return null, and then the fixture is decal-only, with mud for
            // mudsnare; the context is stored only when a body exists.
            visual.Body = FixtureBodyFactory.TryCreate(context);
            if (visual.Body != null)
                visual.BodyContext = context;

            // Spawn-time erased cells are applied before the first rebuild, so those cells are
            // never drawn.
            HashSet<Cell> initialErased = GroundEffectClipping.InitialErasedCellsFor(spawned);
            if (initialErased != null)
                visual.ErasedCells.UnionWith(initialErased);

            // The visual is registered before RebuildVisual, and the rebuild itself reads no other
            // visuals.
            _active[spawned.GroundEffectId] = visual;
            RebuildVisual(visual);
            // For late bodies the clock is reset to 0, overriding startElapsedSeconds; the offset
            // therefore only affects visuals without a body.
            if (lateArrival && visual.Body != null)
            {
                // A late body gets its spawn frame now; the shared clock starts at 0 here.
                visual.Elapsed = 0f;
                visual.Body.StartLate(0f);
            }
        }

        /// <summary>
        /// Both live and fading visuals are destroyed immediately, with no fade.
        /// </summary>
        private void ClearAll()
        {
            foreach (FixtureVisual visual in _active.Values)
                DestroyVisual(visual);
            _active.Clear();
            foreach (FixtureVisual visual in _residual)
                DestroyVisual(visual);
            _residual.Clear();
        }

        /// <summary>
        /// A late spawn begins a fresh visual with the elapsed clock already advanced by a
        /// per-skill offset.
        /// </summary>
        internal void HandleLateArrival(IVfxEventSource source, GroundEffectSpawnedEvent spawned)
        {
            // Adopts the given source before the skill and duplicate checks, so surface sampling
            // and the viewer context use it.
            _subscribedSource = source;
            if (!handledSkillIds.Contains(spawned.SkillId))
                return;
            if (_active.ContainsKey(spawned.GroundEffectId))
                return;
            // Per-fixture start offsets: mudsnare 0.35 s, everything else 0.
            float startElapsed = spawned.SkillId == MudsnareSkillId ? 0.35f : 0f;
            CreateVisual(spawned, startElapsedSeconds: startElapsed, lateArrival: true);
        }

        /// <summary>
        /// A deferred spawn's erosion arrives on its own later event — apply it to the live
        /// visual only.
        /// </summary>
        internal void HandleLateErasedCellSeed(int groundEffectId, IReadOnlyList<Cell> cells)
        {
            // A seed for an id that is not active, including one already fading, is dropped.
            if (!_active.TryGetValue(groundEffectId, out FixtureVisual visual))
                return;
            visual.ErasedCells.UnionWith(cells);
            RebuildVisual(visual);
        }

        /// <summary>
        /// Removes the spawn-only visual a late-arrival dispatch created.
        /// Never-seen / unmatched ids are silent no-ops.
        /// </summary>
        internal void HandleLateRemoval(int groundEffectId)
        {
            // Removal is immediate with no residual fade, unlike normal expiry.
            if (!_active.TryGetValue(groundEffectId, out FixtureVisual visual))
                return;
            DestroyVisual(visual);
            _active.Remove(groundEffectId);
        }

        /// <summary>
        /// Lets callers feed events with a chosen source without going through the EventsDrained
        /// subscription.
        /// </summary>
        internal void DebugHandleEvents(IVfxEventSource source, IReadOnlyList<ISimEvent> events)
        {
            _subscribedSource = source;
            HandleEvents(events);
        }

        /// <summary>
        /// Returns the visual's own footprint set rather than a copy.
        /// </summary>
        internal HashSet<Cell> DebugGetFullFootprint(int groundEffectId)
            => _active.TryGetValue(groundEffectId, out FixtureVisual visual) ? visual.FullFootprint : null;

        /// <summary>
        /// Returns a copy so callers cannot change the visual's erased cells.
        /// </summary>
        internal HashSet<Cell> DebugGetErasedCells(int groundEffectId)
            => _active.TryGetValue(groundEffectId, out FixtureVisual visual)
                ? new HashSet<Cell>(visual.ErasedCells) : null;

        /// <summary>
        /// A snapshot list, so later changes to _active do not affect it.
        /// </summary>
        internal IReadOnlyCollection<int> DebugActiveGroundEffectIds => new List<int>(_active.Keys);

        /// <summary>
        /// Per-id presentation state: the GameObject container, the spawn data, the shared
        /// animation clock and the erosion record.
        /// </summary>
        private sealed class FixtureVisual
        {
            public GameObject Root;
            public int GroundEffectId;
            public EntityId OwnerId;
            public string SkillId;
            public Team OwnerTeam;
            public HashSet<Cell> FullFootprint;
            public CastVisualIdentity Identity;
            public MudPatch Mud;
            public FixtureBodyBase Body;
            public FixtureBodyContext BodyContext;
            public double DurationSeconds;
            public GroundEffectShape Shape;
            public Cell CenterCell;
            public int FootprintRadiusCells;
            /// <summary>
            /// The single clock read by the mud and the body; it starts at the late offset or 0.
            /// </summary>
            public float Elapsed;
            /// <summary>
            /// False until the first Advance, which is the zero-dt spawn tick.
            /// </summary>
            public bool Born;
            public readonly HashSet<Cell> ErasedCells = new HashSet<Cell>();
            /// <summary>
            /// Stays -1 while live; BeginResidualOrDestroy sets it to 0 and Advance accumulates it.
            /// </summary>
            public float ExpiredFor = -1f;
        }

        /// <summary>
        /// A pooled ripple renderer; Live false means the slot can be reused.
        /// </summary>
        private sealed class RippleVisual
        {
            public SpriteRenderer Renderer;
            public float Age;
            public bool Live;
        }

        /// <summary>
        /// Mud state for one visual; Slots, SlotCells and Bubbles are parallel and indexed
        /// together.
        /// </summary>
        private sealed class MudPatch
        {
            public GameObject Root;
            public GameObject BodyRoot;
            public Vector3 CentreWorld;
            public Sprite PatchSprite;
            public Sprite RippleSprite;
            public List<MudsnarePatchPhases.BubbleSlot> Slots;
            public Cell[] SlotCells;
            public SpriteRenderer[] Bubbles;
            /// <summary>
            /// Indexed like BubbleFiles: 0 and 1 for the rising frames, 2 for the pop frame.
            /// </summary>
            public readonly Sprite[] BubbleSprites = new Sprite[3];
            public readonly List<SpriteRenderer> Body = new List<SpriteRenderer>();
            /// <summary>
            /// Replaced on every mud rebuild with the currently rendered cells.
            /// </summary>
            public HashSet<Cell> LiveCells = new HashSet<Cell>();
            public readonly List<RippleVisual> Ripples = new List<RippleVisual>();
            /// <summary>
            /// One ripple tracker per entity, created when StepRipples first sees that entity.
            /// </summary>
            public readonly Dictionary<EntityId, MudsnarePatchPhases.RippleTracker> Trackers =
                new Dictionary<EntityId, MudsnarePatchPhases.RippleTracker>();
        }
    }
}
