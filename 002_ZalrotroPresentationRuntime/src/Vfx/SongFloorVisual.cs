using System;
using System.Collections.Generic;
using Zalrotro.Simulation.Grid;
using UnityEngine;

namespace Zalrotro.Presentation.Runtime.Vfx
{
    /// <summary>The Bard song's GROUND effect — one instance per song, attached while the
    /// carrier sings: the song's own floor art, whole or sliced into one square per
    /// surviving cell around holes and erased cells (see
    /// <see cref="GroundEffectClipping.Erase"/>), a coloured edge around it, and 5-6
    /// floating NOTES circling the footprint. All of it fades out when the song ends.</summary>
    public sealed class SongFloorVisual
    {
        public string SongId { get; }
        public int Radius { get; }
        public bool Ending { get; private set; }
        public bool Finished => Ending && _sinceEnd >= SongFloorPhases.EndSeconds;
        public GameObject Root => _floorRoot;
        public int NoteCount => _notes.Count;
        /// <summary>How many per-cell floor slices the last sliced build created.</summary>
        public int SliceCount => _sliceCount;
        public bool Sliced => _builtSliced;
        /// <summary>How many times the floor has been rebuilt.</summary>
        public int RebuildCount { get; private set; }

        public int TranslateCount { get; private set; }

        /// <summary>The carrier cell the floor currently stands under.</summary>
        public Zalrotro.Simulation.Grid.Cell Centre => _centre;

        /// <summary>Seconds since the song began — drives the note orbit.</summary>
        public float Elapsed => _elapsed;

        /// <summary>
        /// This cache is static, so slices are shared across every song instance keyed by texture
        /// id and pixel rect. It persists until ClearCache and is never pruned per instance.
        /// </summary>
        static readonly Dictionary<(int textureId, Rect rect), Sprite> SliceCache
            = new Dictionary<(int, Rect), Sprite>();

        /// <summary>Destroys the shared slice sprites and empties the cache.</summary>
        public static void ClearCache()
        {
            foreach (Sprite sprite in SliceCache.Values)
            {
                // Destroying the sprites here does not detach them from renderers still using
                // them, so those renderers lose their sprite.
                VfxStatusArt.DestroyAny(sprite);
            }
            SliceCache.Clear();
        }

        public const int FloorSorting = -6;
        public const int EdgeSorting = -5;
        /// <summary>Notes on the far side of the centre from the camera sort behind the
        /// carrier's body; notes on the camera's side sort in front.</summary>
        public const int BackSorting = -1;
        public const int FrontSorting = 5;
        public const float FloorLift = 0.04f;
        public const float EdgeLift = 0.05f;

        readonly Transform _parent;
        readonly Func<Cell, float> _surfaceTop;
        readonly GameObject _floorRoot;
        readonly GameObject _notesRoot;
        WarlockVfxLayer _wholeFloor;
        readonly List<WarlockVfxLayer> _notes = new List<WarlockVfxLayer>();
        readonly List<SpriteRenderer> _floorRenderers = new List<SpriteRenderer>();
        readonly List<bool> _floorProcedural = new List<bool>();
        readonly List<SpriteRenderer> _edges = new List<SpriteRenderer>();

        public SongFloorVisual(Transform parent, string songId, int radius,
            Func<Cell, float> surfaceTop)
        {
            _parent = parent;
            SongId = songId;
            Radius = radius;
            _surfaceTop = surfaceTop;
            _floorRoot = new GameObject("SongFloor_" + songId);
            _floorRoot.transform.SetParent(parent, false);
            _notesRoot = new GameObject("SongNotes_" + songId);
            _notesRoot.transform.SetParent(parent, false);
        }

        float Surface(Cell cell)
        {
            // With no surface callback, every cell counts as height 0, which makes the ground
            // always flat.
            return _surfaceTop != null ? _surfaceTop(cell) : 0f;
        }

        int _builtHoleKey;
        bool _builtOnce;
        bool _builtSliced;
        Cell _builtCentre;
        float _builtHeight;
        bool _builtFlat;
        Color _builtEdgeColor;
        string _builtArtKey;
        Cell _centre;
        float _elapsed;
        float _sinceEnd;
        int _sliceCount;

        /// <summary>Rebuild-or-keep: the floor is rebuilt only when its geometry, art or
        /// edge colour changes; otherwise the cached renderers are kept or translated
        /// with the carrier.</summary>
        public void Sync(Cell centre, IReadOnlyList<Cell> holeOffsets, int holeKey,
            IReadOnlyCollection<Cell> worldErased, Color edgeColor, string artKey, bool forceRebuild)
        {
            _centre = centre;
            // Any world erasure, even a cell outside the footprint, blocks translation. The
            // footprint is also cut again each Sync from the new centre.
            bool worldErasureHeld = worldErased != null && worldErased.Count > 0;
            var footprint = CellBoundaryBuilder.SquareFootprint(centre, Radius);
            var erase = new HashSet<Cell>();
            if (worldErased != null)
            {
                erase.UnionWith(worldErased);
            }

            if (holeOffsets != null)
            {
                for (int i = 0; i < holeOffsets.Count; i++)
                {
                    // Hole offsets are relative to the current centre, so the same offsets erase
                    // different world cells after the carrier moves.
                    erase.Add(new Cell(centre.X + holeOffsets[i].X,
                        centre.Y + holeOffsets[i].Y));
                }
            }

            var live = GroundEffectClipping.Erase(footprint, erase);
            // The min and max are taken over the whole footprint, erased cells included, so a
            // raised cell that is erased still makes the ground not flat.
            float minTop = float.MaxValue;
            float maxTop = float.MinValue;
            foreach (Cell cell in footprint)
            {
                float top = Surface(cell);
                if (top < minTop)
                {
                    minTop = top;
                }

                if (top > maxTop)
                {
                    maxTop = top;
                }
            }

            bool flat = maxTop - minTop <= 0.01f;
            // The floor is sliced when any cell is cut away or the ground is uneven, because a
            // single whole quad cannot follow differing cell heights.
            bool sliced = live.Count < footprint.Count || !flat;
            // Art key and edge colour are compared too, because translation reuses the renderers
            // and could not show a new texture or edge tint.
            bool recut = SongFloorPhases.NeedsRecut(_builtOnce, _builtHoleKey, holeKey, _builtSliced, sliced)
                || forceRebuild
                || _builtArtKey != artKey
                || _builtEdgeColor != edgeColor;

            // Same centre, or the carrier walked onto the same level course the floor
            // was cut on — keep the cut squares and translate the root instead of
            // re-cutting.
            if (!recut && (_builtCentre.Equals(centre) || SongFloorPhases.CanTranslate(recut,
                    worldErasureHeld, _builtFlat, flat, minTop - _builtHeight)))
            {
                Vector3 delta = GridWorldMapping.CellCenterToWorld(centre, 0.0f)
                    - GridWorldMapping.CellCenterToWorld(_builtCentre, 0.0f);
                // Only X and Z move. The height check in CanTranslate guarantees that keeping Y is
                // correct.
                Vector3 moved = new Vector3(delta.x, 0.0f, delta.z);
                // TranslateCount counts only real moves, so re-syncing on the same cell does not
                // inflate it.
                if (_floorRoot.transform.position != moved)
                {
                    _floorRoot.transform.position = moved;
                    TranslateCount++;
                }

                return;
            }

            // The stored height and flat flag describe this cut. Later translations compare
            // against them, not against the last translated position.
            Rebuild(centre, live, sliced);
            _builtOnce = true;
            _builtHoleKey = holeKey;
            _builtSliced = sliced;
            _builtCentre = centre;
            _builtHeight = minTop;
            _builtFlat = flat;
            _builtEdgeColor = edgeColor;
            _builtArtKey = artKey;
            RebuildCount++;
            // Edges are built after Rebuild, because Rebuild's ClearFloor empties the edge list
            // and destroys all children, old edges included.
            BuildEdges(live, edgeColor);
        }

        void ClearFloor()
        {
            for (int i = _floorRoot.transform.childCount - 1; i >= 0; i--)
            {
                // This loop runs in reverse so child indices stay valid when play-mode Destroy is
                // immediate.
                DestroyObject(_floorRoot.transform.GetChild(i).gameObject);
            }

            _floorRenderers.Clear();
            _floorProcedural.Clear();
            _edges.Clear();
            _wholeFloor = null;
            _sliceCount = 0;
            // The root translation belongs to the CACHED course, not to geometry — a
            // recut rebuilds the squares IN PLACE, so the root must sit back at zero
            // (translation is only ever valid over the meshes it moved).
            _floorRoot.transform.position = Vector3.zero;
        }

        void Rebuild(Cell centre, HashSet<Cell> live, bool sliced)
        {
            ClearFloor();
            // With every cell erased, nothing is drawn, but Sync still records this as built, so
            // the empty state is cached.
            if (live.Count == 0)
            {
                return;
            }

            float side = SongFloorPhases.FloorCanvasCells(Radius);
            string floorFolder = SongFloorPhases.FloorFolder(SongId);
            string floorFile = SongFloorPhases.FloorFile(SongId);
            var open = WarlockVfxLayer.Create("Floor", _floorRoot.transform, floorFolder,
                floorFile, WarlockVfxLayer.Blend.Alpha, true, false, FloorSorting);
            // A whole floor with real art is one scaled quad. The procedural flag passed to
            // TintFor is the only difference from the next branch.
            if (!sliced && !open.Procedural)
            {
                _wholeFloor = open;
                Vector3 world = GridWorldMapping.CellCenterToWorld(centre, Surface(centre) + FloorLift);
                Transform openTransform = open.Renderer.transform;
                openTransform.position = world;
                openTransform.localScale = new Vector3(side, side, 1.0f);
                open.Renderer.enabled = true;
                _floorRenderers.Add(open.Renderer);
                _floorProcedural.Add(false);
                return;
            }

            if (!sliced)
            {
                _wholeFloor = open;
                Transform openTransform = open.Renderer.transform;
                openTransform.position = GridWorldMapping.CellCenterToWorld(
                    centre, Surface(centre) + FloorLift);
                openTransform.localScale = new Vector3(side, side, 1.0f);
                open.Renderer.enabled = true;
                _floorRenderers.Add(open.Renderer);
                _floorProcedural.Add(true);
                return;
            }

            // SLICED: one floor renderer per surviving cell (the square IS the shape).
            Sprite sprite = open.Renderer.sprite;
            bool proceduralFloor = open.Procedural;
            // The layer created above only serves as the source of the sprite. It is destroyed so
            // the per-cell slices are the only floor renderers.
            DestroyObject(open.Renderer.gameObject);
            Material fillMaterial = WarlockVfxLayer.MaterialFor(WarlockVfxLayer.Blend.Alpha);
            Texture2D texture = proceduralFloor ? null : sprite.texture;
            // The pixel scale maps one cell to width/side texels. The canvas is 1/0.98 of the
            // footprint, so each cell slice lies a little inside the art border.
            float pixelsPerUnit = texture != null ? texture.width / side : 0.0f;
            foreach (Cell cell in live)
            {
                Vector2Int off = new Vector2Int(cell.X - centre.X, cell.Y - centre.Y);
                SpriteRenderer cellRenderer;
                if (proceduralFloor)
                {
                    cellRenderer = GroundFootprintMarker.Create(
                        string.Format("Floor_{0}_{1}", cell.X, cell.Y), _floorRoot.transform,
                        VfxStatusArt.NoArtMarkerColor, fillMaterial);
                }
                else
                {
                    Rect cellRect = BlizzardGroundSlices.RectFor(off, side, texture.width, 1.0f);
                    // Cells whose rect falls outside the texture get zero width and are skipped,
                    // so SliceCount can be lower than the live count.
                    if (cellRect.width <= 0.0f)
                    {
                        continue;
                    }

                    // The pivot is placed at the cell's own centre in texels, so positioning the
                    // slice at the cell's world centre lines it up with the whole canvas.
                    float centrePixel = texture.width * 0.5f + off.x * pixelsPerUnit;
                    float centrePixelY = texture.height * 0.5f + off.y * pixelsPerUnit;
                    Vector2 pivot = new Vector2(
                        (centrePixel - cellRect.x) / cellRect.width,
                        (centrePixelY - cellRect.y) / cellRect.height);
                    var sliceKey = (texture.GetInstanceID(), cellRect);
                    // The null check catches sprites destroyed elsewhere, for example by
                    // ClearCache, and recreates them.
                    if (!SliceCache.TryGetValue(sliceKey, out Sprite slice) || slice == null)
                    {
                        slice = Sprite.Create(texture, cellRect, pivot, pixelsPerUnit, 0,
                            SpriteMeshType.FullRect);
                        slice.name = string.Format("SongFloorSlice_{0:0}_{1:0}", cellRect.x, cellRect.y);
                        SliceCache[sliceKey] = slice;
                    }

                    cellRenderer = GroundFootprintMarker.CreateWithSprite(
                        string.Format("Floor_{0}_{1}", cell.X, cell.Y), _floorRoot.transform,
                        slice, Color.white, fillMaterial);
                }
                cellRenderer.transform.position = GridWorldMapping.CellCenterToWorld(
                    cell, Surface(cell) + FloorLift);
                // Scale stays at 1 because the slice's pixelsPerUnit already sizes one cell to one
                // world unit.
                cellRenderer.transform.localScale = new Vector3(1.0f, 1.0f, 1.0f);
                cellRenderer.sortingOrder = FloorSorting;
                _floorRenderers.Add(cellRenderer);
                _floorProcedural.Add(proceduralFloor);
            }

            _sliceCount = _floorRenderers.Count;
        }

        void BuildEdges(HashSet<Cell> live, Color edgeColor)
        {
            // Edges only, no fill, in the given edge colour.
            int edgeFrom = _floorRoot.transform.childCount;
            Material clear = GroundFootprintMarker.GetSharedDefaultMaterial();
            GroundEffectDecalBuilder.BuildFillAndEdges(_floorRoot.transform, live,
                edgeColor, edgeColor, null, clear, clear, 0.0f, EdgeLift,
                SongFloorPhases.TeamEdgeThicknessCells, _surfaceTop, buildFill: false, buildEdges: true);
            // Sort the new edge renderers over the floor in the EDGE sub-band.
            for (int childIndex = edgeFrom; childIndex < _floorRoot.transform.childCount;
                childIndex++)
            {
                var child = _floorRoot.transform.GetChild(childIndex).GetComponent<SpriteRenderer>();
                if (child == null)
                {
                    continue;
                }

                child.sortingOrder = EdgeSorting;
                _edges.Add(child);
            }
        }

        /// <summary>How many status-edge cell renderers this song's floor currently carries.</summary>
        public int EdgeCount => _edges.Count;

        void EnsureNotes()
        {
            // Notes are created lazily once and then kept for the life of the instance. Recuts
            // never touch them, because they live under a separate root.
            if (_notes.Count > 0)
            {
                return;
            }

            int count = SongFloorPhases.NoteCount(SongId);
            string folder = SongFloorPhases.FloorFolder(SongId);
            for (int i = 0; i < count; i++)
            {
                _notes.Add(WarlockVfxLayer.Create($"Note_{i}", _notesRoot.transform,
                    folder, SongFloorPhases.NoteFile(SongId, i), WarlockVfxLayer.Blend.AlphaOnTop,
                    false, false, FrontSorting));
            }
        }

        /// <summary>Starts the level-3 song-end fade: the floor and notes gradually
        /// disappear over <see cref="SongFloorPhases.EndSeconds"/>.</summary>
        public void BeginEnd()
        {
            if (Ending)
            {
                return;
            }

            Ending = true;
            _sinceEnd = 0.0f;
        }

        /// <summary>Advances the floor's breathing, the end fade, and the notes' orbit
        /// and bob.</summary>
        public void Advance(float dt, Quaternion cam, Vector3 camPosition)
        {
            // A negative dt is ignored, so time never runs backwards.
            _elapsed += Math.Max(0.0f, dt);
            if (Ending)
            {
                _sinceEnd += Math.Max(0.0f, dt);
            }

            // Once the fade is finished, objects are only hidden, never destroyed. Destroy must
            // still be called to free them.
            if (Finished)
            {
                HideAll();
                return;
            }

            float fade = Ending ? SongFloorPhases.EndFade(_sinceEnd) : 1f;
            float floorAlpha = SongFloorPhases.FloorAlpha(SongId, _elapsed) * fade;
            for (int i = 0; i < _floorRenderers.Count; i++)
            {
                SpriteRenderer renderer = _floorRenderers[i];
                if (renderer == null)
                {
                    continue;
                }

                // The renderer is disabled at zero alpha so fully faded floor squares cost no
                // draw.
                renderer.enabled = floorAlpha > 0f;
                renderer.color = WarlockVfxLayer.TintFor(_floorProcedural[i], false, floorAlpha);
            }

            for (int i = 0; i < _edges.Count; i++)
            {
                SpriteRenderer renderer = _edges[i];
                if (renderer == null)
                {
                    continue;
                }

                renderer.enabled = fade > 0f;
                // The edge alpha comes from the colour recorded at build time, scaled by the end
                // fade, and does not breathe with the floor.
                Color tint = _builtEdgeColor;
                tint.a *= fade;
                renderer.color = tint;
            }

            EnsureNotes();
            // The note centre uses _centre's height. That may differ from the floor's built height
            // when the floor was translated.
            Vector3 centre = GridWorldMapping.CellCenterToWorld(_centre, Surface(_centre) + FloorLift);
            // Notes on the camera's side of the centre sort in front of the carrier,
            // the rest behind it.
            Vector3 camGround = camPosition - centre;
            float camFacingX = camGround.x;
            float camFacingZ = camGround.z;
            float noteDiameter = SongFloorPhases.NoteSizeCells(SongId) / SongFloorPhases.NoteFractionY;
            float noteRadius = SongFloorPhases.NoteRingRadius(Radius);
            for (int i = 0; i < _notes.Count; i++)
            {
                float angle = SongFloorPhases.NoteAngle(SongId, i, _elapsed);
                float cos = (float)Math.Cos(angle);
                float sin = (float)Math.Sin(angle);
                // A positive dot product means the note lies on the camera's side of the centre in
                // the ground plane.
                bool nearCamera = cos * camFacingX + sin * camFacingZ > 0.0f;
                WarlockVfxLayer note = _notes[i];
                note.Renderer.sortingOrder = nearCamera ? FrontSorting : BackSorting;
                Vector3 pos = centre + new Vector3(cos * noteRadius,
                    SongFloorPhases.NoteHeight(SongId, i, _elapsed),
                    sin * noteRadius);
                note.PlaceBillboard(pos, cam, noteDiameter, noteDiameter,
                    SongFloorPhases.LoopNoteMaxAlpha(SongId) * fade, 0.0f);
            }
        }

        void HideAll()
        {
            foreach (SpriteRenderer renderer in _floorRenderers)
            {
                if (renderer != null)
                {
                    renderer.enabled = false;
                }
            }

            foreach (SpriteRenderer renderer in _edges)
            {
                if (renderer != null)
                {
                    renderer.enabled = false;
                }
            }

            foreach (WarlockVfxLayer note in _notes)
            {
                note.Hide();
            }
        }

        /// <summary>Note <paramref name="index"/>'s alpha right now — the test seam.</summary>
        public float NoteAlpha(int index)
        {
            // A disabled renderer reports 0 whatever its colour, which matches what is visible.
            return _notes[index].Renderer.enabled ? _notes[index].Renderer.color.a : 0.0f;
        }

        /// <summary>Note <paramref name="index"/>'s world position — the test seam.</summary>
        public Vector3 NotePosition(int index)
        {
            return _notes[index].Renderer.transform.position;
        }

        /// <summary>Note <paramref name="index"/>'s sorting order — the test seam.</summary>
        public int NoteSorting(int index)
        {
            return _notes[index].Renderer.sortingOrder;
        }

        /// <summary>The floor's alpha right now — the test seam for the level-3 end fade.</summary>
        public float FloorAlphaNow()
        {
            return _floorRenderers.Count > 0 && _floorRenderers[0] != null && _floorRenderers[0].enabled
                ? _floorRenderers[0].color.a
                : 0.0f;
        }

        /// <summary>The floor root's world position — the test seam for
        /// translate-in-place.</summary>
        public Vector3 RootPosition => _floorRoot.transform.position;

        /// <summary>The whole floor's CANVAS side in cells right now — the test
        /// seam that a reach change rebuilds the floor at the new radius.</summary>
        public float FloorCanvasNow()
        {
            // This is 0 whenever the floor is sliced or was never built, since only whole builds
            // set _wholeFloor.
            return _wholeFloor != null
                ? _wholeFloor.Renderer.transform.localScale.x
                : 0.0f;
        }

        public void Destroy()
        {
            DestroyObject(_floorRoot);
            DestroyObject(_notesRoot);
        }

        static void DestroyObject(GameObject go)
        {
            if (go == null)
            {
                return;
            }

            // Destroy is deferred to the end of the frame in play mode. Edit mode needs
            // DestroyImmediate because deferred Destroy is not allowed outside play.
            if (Application.isPlaying)
            {
                UnityEngine.Object.Destroy(go);
            }
            else
            {
                UnityEngine.Object.DestroyImmediate(go);
            }
        }
    }
}
