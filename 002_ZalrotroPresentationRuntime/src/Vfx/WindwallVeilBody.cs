/*
 * Draws a wind dome over a square footprint of cells: wind lines split between a back mesh and a
 * front mesh, a flat foot ring, outlines around removed cells, drifting sparkles, wisps as the
 * dome fades, and short-lived deflect flashes and arcs. Rebuild takes the live cells and rebuilds
 * the outlines, and Advance ages the deflects, but every entry point ends in Apply, which is the
 * one place that redraws. Apply rebuilds vertex geometry only when height, unravel progress or
 * camera yaw has moved enough. Otherwise it rewrites vertex colours in place, using the
 * segment-to-mesh index kept by BuildGeometry. Shapes, timings and alpha curves all come from
 * WindwallVeilPhases.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Zalrotro.Simulation.Events;
using Zalrotro.Simulation.Grid;
using UnityEngine;

namespace Zalrotro.Presentation.Runtime.Vfx
{
    /// <summary>
    /// The Windwall's wind lines (two meshes layered around the dome), foot ring and tactical holes,
    /// with sparkles, dissipation wisps and deflect flashes and arcs.
    /// </summary>
    public sealed class WindwallVeilBody : FixtureBodyBase
    {
        public const string SkillId = "windwall";
        /// <summary>
        /// Sorting keeps the ring (-5) under the back lines (-1), and the front lines (5),
        /// sparkles, wisps and flashes over them; arcs draw one step above the front lines.
        /// </summary>
        public const int BackSorting = -1;
        public const int FrontSorting = 5;
        public const int RingSorting = -5;
        public const float SurfaceLift = 0.04f;
        /// <summary>
        /// How far, in degrees, the camera may swing around the dome before Apply re-splits the
        /// lines into front and back and re-faces their widths.
        /// </summary>
        public const float YawRebuildDegrees = 3f;

        private const int RingSegments = 96;
        /// <summary>
        /// Vertices across every ribbon row, so each row pair gives four quads. The offset, profile
        /// and colour tables below each have one entry per column.
        /// </summary>
        private const int Across = 5;
        const float HoleThicknessCells = 0.08f;
        private const float HoleAlpha = 0.6f;
        /// <summary>
        /// Same value as HoleAlpha, exposed to internal callers.
        /// </summary>
        internal const float HoleAlphaValue = 0.6f;
        private const float TintBoost = 1.8f;

        private static readonly Color32 CoreColor = new Color32(225, 250, 255, 255);
        private static readonly Color32 GlowColor = new Color32(120, 225, 245, 255);
        /// <summary>
        /// Column half-widths along the camera-facing across vector: a wide glow fringe at ±0.175
        /// and a narrow core at ±0.035 around the centre.
        /// </summary>
        private static readonly float[] LineOffset = { -0.175f, -0.035f, 0f, 0.035f, 0.175f };
        /// <summary>
        /// Per-column alpha weights, zero at both edges so each line fades softly into its glow.
        /// </summary>
        private static readonly float[] LineProfile = { 0f, 0.45f, 0.85f, 0.45f, 0f };
        private static readonly Color32[] LineRgb = { GlowColor, Color32.Lerp(GlowColor, CoreColor, 0.4f), CoreColor,
                                                      Color32.Lerp(GlowColor, CoreColor, 0.4f), GlowColor };
        // The foot ring's highlight sits at 0.5.
        private static readonly float[] RingOffset = { -0.16f, -0.04f, 0f, 0.04f, 0.16f };
        /// <summary>
        /// The centre column carries 0.5 on its own, while the flanking columns are also multiplied
        /// by the foot ring glow. With glow 1 and full wash the column alphas come out as 0, 64,
        /// 127, 64, 0.
        /// </summary>
        private static readonly float[] RingProfile = { 0f, 0.504f * 0.5f, 0.5f, 0.504f * 0.5f, 0f };
        private static readonly Color32 ArcCore = new Color32(255, 255, 255, 255);
        private static readonly Color32 ArcGlow = new Color32(150, 235, 255, 255);
        /// <summary>
        /// Arc ribbons are wider than the dome lines and reach full alpha at their centre column.
        /// </summary>
        private static readonly float[] ArcOffset = { -0.23f, -0.05f, 0f, 0.05f, 0.23f };
        private static readonly float[] ArcProfile = { 0f, 0.54f, 1f, 0.54f, 0f };
        private static readonly Color32[] ArcRgb = { ArcGlow, Color32.Lerp(ArcGlow, ArcCore, 0.5f), ArcCore,
                                                     Color32.Lerp(ArcGlow, ArcCore, 0.5f), ArcGlow };

        private readonly FixtureBodyContext _ctx;
        private readonly Ribbon[] _lines = new Ribbon[2];     // Back, Front
        private readonly Ribbon _ring;
        private readonly List<WarlockVfxLayer> _sparkles = new List<WarlockVfxLayer>();
        private readonly List<Deflect> _deflects = new List<Deflect>();
        private readonly List<WarlockVfxLayer> _wisps = new List<WarlockVfxLayer>();
        private readonly List<SpriteRenderer> _holes = new List<SpriteRenderer>();
        private GameObject _holeRoot;
        private HashSet<Cell> _live = new HashSet<Cell>();
        private List<WindwallVeilPhases.Edge> _outer = new List<WindwallVeilPhases.Edge>();
        /// <summary>
        /// Per-line point positions and camera-facing across directions. They are filled by
        /// BuildGeometry for indices 0..SegmentsPerLine and read again by the colour, brighten and
        /// radius code.
        /// </summary>
        private readonly Vector3[][] _pts = new Vector3[WindwallVeilPhases.LineCount][];
        private readonly Vector3[][] _wid = new Vector3[WindwallVeilPhases.LineCount][];
        /// <summary>
        /// For each line segment, which line ribbon it went into (0 back, 1 front) and the index of
        /// its first vertex there. UpdateLineColors needs both to write colours without rebuilding.
        /// </summary>
        private readonly int[] _segMesh = new int[WindwallVeilPhases.LineCount * WindwallVeilPhases.SegmentsPerLine];
        private readonly int[] _segBase = new int[WindwallVeilPhases.LineCount * WindwallVeilPhases.SegmentsPerLine];
        /// <summary>
        /// Per ring point: angular distance from the camera-facing direction, scaled to 0..1 (0
        /// faces the camera, 1 is opposite).
        /// </summary>
        private readonly float[] _ringD = new float[RingSegments + 1];
        /// <summary>
        /// Scratch alpha per point of the line being coloured, reused for every line.
        /// </summary>
        private readonly float[] _rowAlpha = new float[49];

        /// <summary>
        /// Whether Rebuild has run at least once, so that only the very first empty rebuild counts
        /// as being born already faded.
        /// </summary>
        private bool _rebuilt;
        private bool _dirty = true;
        /// <summary>
        /// Values used for the last geometry build. The NaN yaw forces the first Apply to build.
        /// </summary>
        private float _builtHeight = -1f;
        private float _builtU;
        private float _builtYaw = float.NaN;
        /// <summary>
        /// Seconds spent with no live cells. It is treated as expire time while the set stays
        /// empty.
        /// </summary>
        private float _emptyFor;
        /// <summary>
        /// Time offset added to elapsed, set by StartLate so a late-joined body skips the grow-in.
        /// </summary>
        private float _bias;
        private float _elapsed;
        private float _expiredFor;
        private bool _wispsMade;
        /// <summary>
        /// Set when the first rebuild arrives empty. The body then starts fully faded and never
        /// spawns wisps.
        /// </summary>
        private bool _bornErased;

        public WindwallVeilBody(FixtureBodyContext ctx)
        {
            _ctx = ctx;
            Root = new GameObject("WindwallVeilBody");
            Root.transform.SetParent(ctx.Parent, false);

            _lines[0] = NewRibbon("WindLinesBack", BackSorting);
            _lines[1] = NewRibbon("WindLinesFront", FrontSorting);
            _ring = NewRibbon("WindFootRing", RingSorting);

            for (int line = 0; line < WindwallVeilPhases.LineCount; line++)
            {
                // 49 slots per line, matching the n / 48f sampling used when building and
                // colouring.
                _pts[line] = new Vector3[49];
                _wid[line] = new Vector3[49];
            }
            // A fixed pool of sparkles. They are positioned every Apply and never recreated.
            for (int i = 0; i < WindwallVeilPhases.SparkleCount; i++)
            {
                _sparkles.Add(WarlockVfxLayer.CreateFromSprite("WindSparkle" + i, Root.transform,
                    SoftDiscSprite.GetShared(), WarlockVfxLayer.Blend.AdditiveOnTop, false, false, FrontSorting));
            }
        }

        /// <summary>No reservation fill is built.</summary>
        public override bool BuildRoFill => false;

        /// <summary>Planted cells own the ground, so there is no team ground edge.</summary>
        public override float TeamEdgeThicknessCells => 0f;

        public override float ExpireFadeSeconds => 0.7f;

        /// <summary>Total renderers under the body's root.</summary>
        internal int RendererCount => Root == null ? 0 : Root.GetComponentsInChildren<Renderer>(true).Length;

        /// <summary>The reused soft-disc pool.</summary>
        internal int SparkleCount => _sparkles.Count;

        /// <summary>Live deflect flashes.</summary>
        internal int FlashCount => _deflects.Count;

        /// <summary>Live deflect arcs.</summary>
        internal int ArcCount => _deflects.Count(d => d.Arc != null);

        /// <summary>Dissipation streaks.</summary>
        internal int WispCount => _wisps.Count;

        /// <summary>Held tactical-hole outlines.</summary>
        internal int HoleOutlineCount => _holes.Count;

        internal Color HoleOutlineColor(int i) => _holes[i].color;

        /// <summary>
        /// World position of the most recent deflect hit on the dome.
        /// </summary>
        internal Vector3 LastHitWorld { get; private set; }

        internal Vector3 CentreOfDome => CentreWorld();

        /// <summary>
        /// Highest alpha across all arc vertices of live deflects, or 0 when there are none.
        /// </summary>
        internal int MaxArcAlpha()
        {
            int best = 0;
            foreach (Deflect d in _deflects)
                foreach (Color32 c in d.Arc.C) best = Mathf.Max(best, c.a);
            return best;
        }

        /// <summary>The farthest any dome line reaches from the dome centre, in cells.</summary>
        internal float MaxLineRadius()
        {
            Vector3 c = CentreWorld();
            float worst = 0f;
            foreach (Ribbon r in _lines)
                foreach (Vector3 p in r.V) worst = Mathf.Max(worst, new Vector2(p.x - c.x, p.z - c.z).magnitude);
            return worst;
        }

        internal float Elapsed => _elapsed;

        internal int LiveCount => _live.Count;

        internal int LineVertexCount(int front) => _lines[front].V.Count;

        internal Mesh LineMesh(int front) => _lines[front].Mesh;

        internal Mesh RingMesh => _ring.Mesh;

        internal int LineSortingOf(int front) => _lines[front].Renderer.sortingOrder;

        internal int RingSortingOf => _ring.Renderer.sortingOrder;

        internal int MaxAlpha(bool ring, int front = 0)
        {
            List<Color32> cols = ring ? _ring.C : _lines[front].C;
            int best = 0;
            foreach (Color32 c in cols) best = Mathf.Max(best, c.a);
            return best;
        }

        internal Color32? FirstVisibleColor(bool ring, int front = 0)
        {
            foreach (Color32 c in ring ? _ring.C : _lines[front].C)
                if (c.a > 0) return c;
            return null;
        }

        /// <summary>
        /// Frees the dynamic meshes of the lines, ring and arcs before the base class tears down
        /// the rest.
        /// </summary>
        public override void Destroy()
        {
            foreach (Ribbon r in _lines) DestroyMesh(r);
            DestroyMesh(_ring);
            foreach (Deflect d in _deflects) DestroyMesh(d.Arc);
            base.Destroy();
        }

        /// <summary>
        /// Tolerates a null ribbon or mesh. It uses DestroyImmediate outside play mode, where
        /// Destroy is not allowed.
        /// </summary>
        private static void DestroyMesh(Ribbon r)
        {
            if (r?.Mesh == null) return;
            if (Application.isPlaying) UnityEngine.Object.Destroy(r.Mesh); else UnityEngine.Object.DestroyImmediate(r.Mesh);
            r.Mesh = null;
        }

        /// <summary>
        /// Creates a child object with a dynamic mesh, an unshadowed renderer using the
        /// white-texture material, and the given sorting order. The ribbon starts empty, and
        /// colours come from vertex colours.
        /// </summary>
        private Ribbon NewRibbon(string name, int sorting)
        {
            GameObject go = new GameObject(name);
            go.transform.SetParent(Root.transform, false);
            Ribbon r = new Ribbon { Mesh = new Mesh { name = "Zalrotro_" + name } };
            r.Mesh.MarkDynamic();
            go.AddComponent<MeshFilter>().sharedMesh = r.Mesh;
            r.Renderer = go.AddComponent<MeshRenderer>();
            r.Renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            r.Renderer.receiveShadows = false;
            r.Renderer.sharedMaterial = CastCylinderMaterial.GetForTexture(Texture2D.whiteTexture, false);
            r.Renderer.sortingOrder = sorting;
            return r;
        }

        /// <summary>
        /// Replaces the live cell set and rebuilds the outlines, then forces a geometry rebuild
        /// through Apply.
        /// </summary>
        public override void Rebuild(IReadOnlyCollection<Cell> liveCells)
        {
            if (Root == null) return;
            _live = new HashSet<Cell>(liveCells);
            // A non-empty set resets the empty timer. An empty first rebuild jumps straight to the
            // end of the fade, so nothing ever appears. A later empty set keeps counting up from 0
            // in Advance.
            if (_live.Count > 0) _emptyFor = 0f;
            else if (!_rebuilt) { _emptyFor = ExpireFadeSeconds; _bornErased = true; }
            _rebuilt = true;
            _outer = WindwallVeilPhases.OuterEdges(_live);
            BuildHoles();
            _dirty = true;
            Apply();
        }

        /// <summary>
        /// Ages each deflect by dt and drops any that reach 0.5 s. It iterates backwards so
        /// RemoveAt does not skip entries.
        /// </summary>
        public override void Advance(float dt, float elapsed)
        {
            _elapsed = elapsed;
            for (int i = _deflects.Count - 1; i >= 0; i--)
            {
                _deflects[i].Since += dt;
                if (_deflects[i].Since >= 0.5f) { DestroyDeflect(_deflects[i]); _deflects.RemoveAt(i); }
            }
            // Only an empty cell set advances the empty timer, which Apply treats as expire time.
            if (_live.Count == 0) _emptyFor += dt;
            Apply();
        }

        /// <summary>
        /// Shifts every phase lookup by 0.45 s, so the dome shows as already formed when started
        /// late.
        /// </summary>
        public override void StartLate(float elapsed)
        {
            _bias = 0.45f;
            _elapsed = elapsed;
            Apply();
        }

        /// <summary>
        /// Stores expire time from the caller. Apply uses whichever is larger of this and the empty
        /// timer.
        /// </summary>
        public override void ApplyExpire(float expiredFor)
        {
            _expiredFor = expiredFor;
            Apply();
        }

        /// <summary>
        /// Only blocked hits for this skill draw a deflect. Without an attacker position the
        /// direction is computed from the cell centre to itself.
        /// </summary>
        public override void OnBlockedHit(GroundEffectBlockedHitEvent evt, Vector3? attackerWorld)
        {
            if (Root == null || evt.SkillId != SkillId) return;
            // Cell coordinates map to world x and z. Adding 0.5 gives the cell centre.
            float cx = evt.Cell.X + 0.5f, cz = evt.Cell.Y + 0.5f;

            // The absolute interception direction, and its hit point on the dome.
            (float nx, float nz) = BarrierDomePhases.FlashDirection(cx, cz,
                attackerWorld.HasValue ? attackerWorld.Value.x : cx,
                attackerWorld.HasValue ? attackerWorld.Value.z : cz);
            (float hx, float hy, float hz) = WindwallVeilPhases.HitPoint(Mathf.Atan2(nz, nx));

            // The phase functions return (ground x, ground y, height), so the Vector3 swaps the
            // last two into world (x, y, z). Tangent is the out-direction turned 90 degrees in the
            // ground plane.
            Deflect d = new Deflect
            {
                Hit = CentreWorld() + new Vector3(hx, hz, hy),
                Tangent = new Vector3(-nz, 0f, nx),
            };
            LastHitWorld = d.Hit;
            d.Spark = WarlockVfxLayer.Create("DeflectFlash", Root.transform, SkillId, "deflect_flash.png",
                WarlockVfxLayer.Blend.AdditiveOnTop, false, false, FrontSorting, 0f);
            for (int i = 0; i < d.Shards.Length; i++)
                d.Shards[i] = WarlockVfxLayer.CreateFromSprite("DeflectShard" + i, Root.transform,
                    SoftDiscSprite.GetShared(), WarlockVfxLayer.Blend.AdditiveOnTop, false, false, FrontSorting);
            // Each deflect owns its arc ribbon, drawn one sorting step above the front lines.
            d.Arc = NewRibbon("DeflectArc", FrontSorting + 1);
            BuildArc(d, new Vector3(nx, 0f, nz), CameraFrame().rot);
            // When the cap is reached, the oldest deflect is freed before the new one is added, so
            // there are never more than MaxArcs.
            if (_deflects.Count >= WindwallVeilPhases.MaxArcs) { DestroyDeflect(_deflects[0]); _deflects.RemoveAt(0); }
            _deflects.Add(d);
            Apply();
        }

        /// <summary>
        /// Builds a camera-facing arc mesh once per deflect. Its colours start transparent and are
        /// animated each Apply, while positions never change.
        /// </summary>
        private static void BuildArc(Deflect d, Vector3 outDir, Quaternion camRot)
        {
            Vector3 toCamera = camRot * Vector3.forward;
            // 21 points, sampled at step / 20f from 0 to 1.
            Vector3[] span = new Vector3[21];
            for (int step = 0; step <= WindwallVeilPhases.ArcSegments; step++)
            {
                (float o, float t, float y) = WindwallVeilPhases.ArcPoint(step / 20f);
                span[step] = d.Hit + outDir * o + d.Tangent * t + Vector3.up * y;
            }
            Ribbon a = d.Arc;
            for (int step = 0; step <= WindwallVeilPhases.ArcSegments; step++)
            {
                // Central difference (one-sided at the ends) crossed with the camera forward gives
                // a width direction perpendicular to both the arc and the view. It falls back to
                // the camera's right vector when that direction is near zero.
                Vector3 across = Vector3.Cross(span[Mathf.Min(WindwallVeilPhases.ArcSegments, step + 1)] - span[Mathf.Max(0, step - 1)], toCamera);
                across = across.sqrMagnitude > 1e-8f ? across.normalized : camRot * Vector3.right;
                for (int i = 0; i < Across; i++)
                {
                    a.V.Add(span[step] + across * ArcOffset[i]);
                    a.C.Add(default);
                }
            }
            for (int step = 0; step < WindwallVeilPhases.ArcSegments; step++)
                for (int c = 0; c < 4; c++)
                {
                    // Row r starts at vertex r*5. Each quad is split into (i, i+5, i+1) and (i+1,
                    // i+5, i+6); for example, step 0 column 0 gives (0,5,1) and (1,5,6).
                    int i = step * Across + c;
                    a.T.Add(i); a.T.Add(i + Across); a.T.Add(i + 1);
                    a.T.Add(i + 1); a.T.Add(i + Across); a.T.Add(i + Across + 1);
                }
            Upload(a);
        }

        /// <summary>
        /// Removes the flash, shards and arc, including the arc's GameObject, since a deflect is
        /// dropped individually while the body lives on.
        /// </summary>
        private static void DestroyDeflect(Deflect d)
        {
            DestroyLayer(d.Spark);
            foreach (WarlockVfxLayer s in d.Shards) DestroyLayer(s);
            if (d.Arc == null) return;
            if (Application.isPlaying)
            {
                UnityEngine.Object.Destroy(d.Arc.Mesh);
                UnityEngine.Object.Destroy(d.Arc.Renderer.gameObject);
            }
            else
            {
                UnityEngine.Object.DestroyImmediate(d.Arc.Mesh);
                UnityEngine.Object.DestroyImmediate(d.Arc.Renderer.gameObject);
            }
        }

        /// <summary>
        /// Recreates all hole outlines from scratch. The shared root object is created only once.
        /// </summary>
        private void BuildHoles()
        {
            foreach (SpriteRenderer s in _holes)
                if (s != null)
                {
                    if (Application.isPlaying) UnityEngine.Object.Destroy(s.gameObject); else UnityEngine.Object.DestroyImmediate(s.gameObject);
                }
            _holes.Clear();
            if (_holeRoot == null)
            {
                _holeRoot = new GameObject("HoleOutlines");
                _holeRoot.transform.SetParent(Root.transform, false);
            }
            // Only neighbours inside the full square footprint count, so the outer border of the
            // footprint never gets an outline.
            HashSet<Cell> full = CellBoundaryBuilder.SquareFootprint(_ctx.CenterCell, _ctx.FootprintRadiusCells);
            Material mat = GroundFootprintMarker.GetSharedDefaultMaterial();
            foreach (Cell live in _live)
            {
                TryHole(full, live, new Cell(live.X, live.Y + 1), CellBoundaryBuilder.Edges.North, mat);
                TryHole(full, live, new Cell(live.X + 1, live.Y), CellBoundaryBuilder.Edges.East, mat);
                TryHole(full, live, new Cell(live.X, live.Y - 1), CellBoundaryBuilder.Edges.South, mat);
                TryHole(full, live, new Cell(live.X - 1, live.Y), CellBoundaryBuilder.Edges.West, mat);
            }
        }

        private void TryHole(HashSet<Cell> full, Cell live, Cell neighbour, CellBoundaryBuilder.Edges side,
            Material mat)
        {
            // An outline is drawn on a live cell's side only when the neighbour was part of the
            // footprint but is no longer live.
            if (!full.Contains(neighbour) || _live.Contains(neighbour)) return;
            Color c = _ctx.EdgeColor;
            c.a = HoleAlpha;
            // The strip sits just above the live cell's surface top, or 0 when there is no surface
            // callback, using team edge colour at HoleAlpha.
            _holes.Add(GroundEffectDecalBuilder.CreateEdgeStrip(_holeRoot.transform, live, side, c, mat,
                (_ctx.SurfaceTop?.Invoke(live) ?? 0f) + SurfaceLift, HoleThicknessCells));
        }

        private float Surface() => _ctx.SurfaceTop == null ? 0f : _ctx.SurfaceTop(_ctx.CenterCell);
        private Vector3 CentreWorld() => new Vector3(_ctx.CenterCell.X + 0.5f, Surface(), _ctx.CenterCell.Y + 0.5f);

        /// <summary>
        /// Returns the camera rotation and the camera's ground-plane offset from the dome centre.
        /// It prefers the rig camera, then Camera.main.
        /// </summary>
        private (Quaternion rot, float dirX, float dirZ) CameraFrame()
        {
            Camera cam = _ctx.CameraRig != null && _ctx.CameraRig.rig != null ? _ctx.CameraRig.rig : Camera.main;
            // With no camera, the view is taken as looking from -z with identity rotation.
            if (cam == null) return (Quaternion.identity, 0f, -1f);
            Vector3 rel = cam.transform.position - CentreWorld();
            return (cam.transform.rotation, rel.x, rel.z);
        }

        /// <summary>
        /// Per-frame update. It rebuilds geometry if needed, then recolours lines, ring, holes,
        /// sparkles, wisps and deflects from the current phase time and expiry.
        /// </summary>
        private void Apply()
        {
            if (Root == null) return;
            float e = _elapsed + _bias;
            (Quaternion camRot, float dirX, float dirY) = CameraFrame();
            float hs = WindwallVeilPhases.HeightScale(e);
            float yaw = Mathf.Atan2(dirX, dirY) * Mathf.Rad2Deg;
            // Empty time counts as expiry only while there are no live cells.
            float expired = Mathf.Max(_expiredFor, _live.Count == 0 ? _emptyFor : 0f);
            float u = WindwallVeilPhases.UnravelProgress(expired);

            // Geometry depends on height scale, unravel progress and camera yaw. Small changes
            // (0.002 in scale or progress, 3 degrees in yaw) are absorbed to avoid rebuilding
            // meshes every frame.
            if (_dirty || Mathf.Abs(hs - _builtHeight) > 0.002f || Mathf.Abs(u - _builtU) > 0.002f
                || float.IsNaN(_builtYaw) || Mathf.Abs(Mathf.DeltaAngle(yaw, _builtYaw)) > YawRebuildDegrees)
            {
                BuildGeometry(camRot, dirX, dirY, hs, u);
                _builtHeight = hs;
                _builtU = u;
                _builtYaw = yaw;
                _dirty = false;
            }

            // Cell count of the full square footprint; for example, radius 2 gives 5 x 5 = 25.
            int full = (2 * _ctx.FootprintRadiusCells + 1) * (2 * _ctx.FootprintRadiusCells + 1);
            // Brightness runs from 0.5 to 1 with the share of cells still live. For example, 10 of
            // 25 gives 0.5 + 0.5 * 0.4 = 0.7. Max(1, …) guards a zero footprint.
            float strength = 0.5f + 0.5f * Mathf.Clamp01(_live.Count / (float)Mathf.Max(1, full));
            float scale = strength * WindwallVeilPhases.UnravelAlpha(u);
            UpdateLineColors(e, scale, u);
            // Ring fade also scales the hole outlines, so both vanish together.
            float ringEnd = WindwallVeilPhases.RingEndFade(expired);
            UpdateRingColors(e, strength * ringEnd, ringEnd);

            // Sparkles fade over the first 0.5 s of expiry while lifting by up to 0.5. At 0.25 s,
            // for example, veil is 0.5 and lift is 0.25.
            float veil = 1f - Mathf.Clamp01(expired / 0.5f), inv = 0.5f * (1f - veil);
            PlaceSparkles(e, hs, camRot, strength * veil, inv);
            // Wisps spawn once, the first time expiry is positive, unless the body started already
            // faded.
            if (expired > 0f && !_wispsMade && !_bornErased) CreateWisps();
            PlaceWisps(expired, camRot);

            foreach (Deflect d in _deflects)
            {
                float spark = WindwallVeilPhases.SparkSize(d.Since);
                d.Spark.PlaceBillboard(d.Hit, camRot, spark, spark, WindwallVeilPhases.SparkAlpha(d.Since), 0f);
                for (int k = 0; k < d.Shards.Length; k++)
                {
                    float ang = WindwallVeilPhases.ShardAngle(k);
                    // Shards spread in the vertical plane that holds the hit tangent, at angles
                    // chosen per shard.
                    Vector3 dir = d.Tangent * Mathf.Cos(ang) + Vector3.up * Mathf.Sin(ang);
                    d.Shards[k].PlaceBillboard(d.Hit + dir * WindwallVeilPhases.ShardTravel(d.Since), camRot,
                        0.12f, 0.12f, WindwallVeilPhases.ShardAlpha(d.Since), 0f);
                }
                for (int step = 0; step <= WindwallVeilPhases.ArcSegments; step++)
                {
                    float arc = WindwallVeilPhases.ArcAlpha(step / 20f, d.Since);
                    for (int i = 0; i < Across; i++)
                    {
                        Color32 c = ArcRgb[i];
                        c.a = (byte)(Mathf.Clamp01(ArcProfile[i] * arc) * 255f);
                        d.Arc.C[step * Across + i] = c;
                    }
                }
                d.Arc.Mesh.SetColors(d.Arc.C);
            }
        }

        /// <summary>
        /// Alternates the two streak textures between even and odd wisps.
        /// </summary>
        private void CreateWisps()
        {
            _wispsMade = true;
            for (int i = 0; i < WindwallVeilPhases.WispCount; i++)
                _wisps.Add(WarlockVfxLayer.Create("DomeWisp" + i, Root.transform, SkillId,
                    i % 2 == 0 ? "wind_streak_0.png" : "wind_streak_1.png",
                    WarlockVfxLayer.Blend.AlphaOnTop, false, false, FrontSorting, 0f));
        }

        /// <summary>
        /// Places each wisp at a fixed point on the dome and moves it outward by 0.6 and up by 0.5
        /// times its flight value, with alpha capped at 0.9.
        /// </summary>
        private void PlaceWisps(float sec, Quaternion camRot)
        {
            Vector3 c = CentreWorld();
            for (int i = 0; i < _wisps.Count; i++)
            {
                // Angles step by a fifth of a turn per wisp index.
                float angle = i * 2f * Mathf.PI / 5f;
                (float hx, float hy, float hz) = WindwallVeilPhases.DomePoint(angle, 0.75f, 1f);
                float flight = WindwallVeilPhases.WispFlight(i, sec);
                Vector3 pos = c + new Vector3(hx, hz, hy)
                    + new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle)) * (0.6f * flight)
                    + Vector3.up * (0.5f * flight);
                _wisps[i].PlaceBillboard(pos, camRot, 1f, 0.5f, 0.9f * WindwallVeilPhases.WispAlpha(i, sec), 0f);
            }
        }

        /// <summary>
        /// Rebuilds the line ribbons and the foot ring. Each line segment is assigned to the back
        /// or front mesh according to whether its midpoint faces the camera.
        /// </summary>
        private void BuildGeometry(Quaternion camRot, float dirX, float dirY, float hs, float u)
        {
            Vector3 c = CentreWorld();
            Vector3 toCamera = camRot * Vector3.forward;
            foreach (Ribbon r in _lines)
            {
                r.V.Clear();
                r.C.Clear();
                r.T.Clear();
            }
            for (int line = 0; line < WindwallVeilPhases.LineCount; line++)
            {
                for (int n = 0; n <= WindwallVeilPhases.SegmentsPerLine; n++)
                {
                    (float lx, float ly, float lh) = WindwallVeilPhases.LinePoint(line, n / 48f, hs);
                    (float drift, float rise) = WindwallVeilPhases.UnravelDrift(line, n / 48f, u);
                    // Direction outward from the dome axis, used to push unravelling lines away.
                    // It is zero at the axis so normalising cannot divide by zero.
                    Vector3 radial = new Vector3(lx, 0f, ly) is Vector3 rr && rr.sqrMagnitude > 1e-6f
                        ? rr.normalized : Vector3.zero;
                    _pts[line][n] = c + new Vector3(lx, lh + rise, ly) + radial * drift;
                }
                for (int n = 0; n <= WindwallVeilPhases.SegmentsPerLine; n++)
                {
                    // Same one-sided or central difference as the arcs, which makes each line's
                    // width face the camera.
                    Vector3 along = _pts[line][Mathf.Min(WindwallVeilPhases.SegmentsPerLine, n + 1)] - _pts[line][Mathf.Max(0, n - 1)];
                    Vector3 across = Vector3.Cross(along, toCamera);
                    _wid[line][n] = across.sqrMagnitude > 1e-8f ? across.normalized
                        : camRot * Vector3.right;
                }
                for (int n = 0; n < WindwallVeilPhases.SegmentsPerLine; n++)
                {
                    Vector3 mid = (_pts[line][n] + _pts[line][n + 1]) * 0.5f - c;
                    // Every segment gets its own ten vertices instead of sharing rows with its
                    // neighbours, so one line can pass between the back and front meshes.
                    int kind = WindwallVeilPhases.IsFront(mid.x, mid.z, dirX, dirY) ? 1 : 0;
                    Ribbon r = _lines[kind];
                    int vb = r.V.Count;
                    _segMesh[line * WindwallVeilPhases.SegmentsPerLine + n] = kind;
                    _segBase[line * WindwallVeilPhases.SegmentsPerLine + n] = vb;
                    for (int j = 0; j < 2; j++)
                    {
                        for (int i = 0; i < Across; i++)
                        {
                            r.V.Add(_pts[line][n + j] + _wid[line][n + j] * LineOffset[i]);
                            r.C.Add(default);
                        }
                    }
                    for (int ci = 0; ci < 4; ci++)
                    {
                        r.T.Add(vb + ci); r.T.Add(vb + Across + ci); r.T.Add(vb + ci + 1);
                        r.T.Add(vb + ci + 1); r.T.Add(vb + Across + ci); r.T.Add(vb + Across + ci + 1);
                    }
                }
            }
            foreach (Ribbon r in _lines)
                Upload(r);

            _ring.V.Clear();
            _ring.C.Clear();
            _ring.T.Clear();
            // Angle of the camera's ground-plane direction, measured from +x toward +z like the
            // ring angles.
            float outAngle = Mathf.Atan2(dirY, dirX);
            Vector3 lift = Vector3.up * SurfaceLift;
            for (int n = 0; n <= RingSegments; n++)
            {
                float angle = n * 2f * Mathf.PI / RingSegments;
                Vector3 p = c + lift + FootPoint(angle);
                // Points 0.02 rad to either side give the ring tangent. Crossing it with up keeps
                // the ring's width flat on the ground.
                Vector3 pn = c + lift + FootPoint(angle + 0.02f), pp = c + lift + FootPoint(angle - 0.02f);
                Vector3 across = Vector3.Cross(pn - pp, Vector3.up).normalized;
                for (int i = 0; i < Across; i++)
                {
                    _ring.V.Add(p + across * RingOffset[i]);
                    _ring.C.Add(default);
                }
                // For example, a ring point at 90 degrees with the camera at 0 degrees gives 90 /
                // 180 = 0.5.
                _ringD[n] = Mathf.Abs(Mathf.DeltaAngle(angle * Mathf.Rad2Deg, outAngle * Mathf.Rad2Deg)) / 180f;
            }
            for (int n = 0; n < RingSegments; n++)
            {
                int vb = n * Across;
                for (int ci = 0; ci < 4; ci++)
                {
                    _ring.T.Add(vb + ci); _ring.T.Add(vb + Across + ci); _ring.T.Add(vb + ci + 1);
                    _ring.T.Add(vb + ci + 1); _ring.T.Add(vb + Across + ci); _ring.T.Add(vb + Across + ci + 1);
                }
            }
            Upload(_ring);
        }

        private static Vector3 FootPoint(float angle)
        {
            float rr = WindwallVeilPhases.FootRadius(angle);
            return new Vector3(rr * Mathf.Cos(angle), 0f, rr * Mathf.Sin(angle));
        }

        /// <summary>
        /// Pushes the CPU lists into the mesh. Clear comes first so old triangles never index past
        /// new vertices.
        /// </summary>
        private static void Upload(Ribbon r)
        {
            r.Mesh.Clear();
            r.Mesh.SetVertices(r.V);
            r.Mesh.SetTriangles(r.T, 0);
            r.Mesh.SetColors(r.C);
            r.Mesh.RecalculateBounds();
            // A ribbon set that has swept to nothing disables outright, so it draws no empty batch.
            r.Renderer.enabled = r.V.Count > 0;
        }

        /// <summary>
        /// Computes one alpha per line point, then writes it into the two rows of every segment
        /// that share that point, wherever BuildGeometry placed them.
        /// </summary>
        private void UpdateLineColors(float e, float scale, float u)
        {
            for (int line = 0; line < WindwallVeilPhases.LineCount; line++)
            {
                for (int n = 0; n <= WindwallVeilPhases.SegmentsPerLine; n++)
                {
                    float flash = 1f;
                    foreach (Deflect d in _deflects)
                        flash *= WindwallVeilPhases.Brighten((_pts[line][n] - d.Hit).magnitude, d.Since);
                    _rowAlpha[n] = Mathf.Clamp01(WindwallVeilPhases.LineAlpha(line, n / 48f, e)
                        * WindwallVeilPhases.UnravelMask(line, n / 48f, u) * scale * flash);
                }
                for (int n = 0; n < WindwallVeilPhases.SegmentsPerLine; n++)
                {
                    Ribbon r = _lines[_segMesh[line * WindwallVeilPhases.SegmentsPerLine + n]];
                    int vb = _segBase[line * WindwallVeilPhases.SegmentsPerLine + n];
                    for (int j = 0; j < 2; j++)
                        for (int i = 0; i < Across; i++)
                        {
                            Color32 c = LineRgb[i];
                            // The profile peaks at 0.85 and row alpha is clamped to 1, so the byte
                            // never exceeds 216.
                            c.a = (byte)(LineProfile[i] * _rowAlpha[n + j] * 255f);
                            r.C[vb + j * Across + i] = c;
                        }
                }
            }
            foreach (Ribbon r in _lines) r.Mesh.SetColors(r.C);
        }

        /// <summary>
        /// Colours the ring in team edge colour, washed by angle from the camera and by time. The
        /// last argument scales the hole outlines.
        /// </summary>
        private void UpdateRingColors(float e, float scale, float holeScale)
        {
            Color32 col = (Color32)_ctx.EdgeColor;
            float gw = WindwallVeilPhases.FootRingGlow(e);
            for (int n = 0; n <= RingSegments; n++)
            {
                float wash = WindwallVeilPhases.FootRingAlpha(_ringD[n], e) * scale;
                for (int i = 0; i < Across; i++)
                {
                    // The glow value modulates only the flanking columns; the centre highlight
                    // stays fixed.
                    float prof = RingProfile[i] * (i == 2 ? 1f : gw);
                    col.a = (byte)(Mathf.Clamp01(prof * wash) * 255f);
                    _ring.C[n * Across + i] = col;
                }
            }
            _ring.Mesh.SetColors(_ring.C);
            Color c = _ctx.EdgeColor;
            c.a = HoleAlpha * holeScale;
            foreach (SpriteRenderer s in _holes) s.color = c;
        }

        /// <summary>
        /// Each sparkle rides a wind line at a time-driven position, raised by the given lift
        /// during the fade.
        /// </summary>
        private void PlaceSparkles(float e, float hs, Quaternion camRot, float scale, float lift)
        {
            Vector3 c = CentreWorld();
            for (int i = 0; i < _sparkles.Count; i++)
            {
                (float x, float z, float h) = WindwallVeilPhases.LinePoint(
                    WindwallVeilPhases.SparkleLine(i), WindwallVeilPhases.SparkleS(i, e), hs);
                float size = WindwallVeilPhases.SparkleSize(i);
                _sparkles[i].PlaceBillboard(c + new Vector3(x, h + lift, z), camRot, size, size,
                    WindwallVeilPhases.SparkleAlpha(i, e) * scale, 0f);
            }
        }

        /// <summary>
        /// Tolerates a null layer or a layer with no renderer, and uses DestroyImmediate outside
        /// play mode.
        /// </summary>
        private static void DestroyLayer(WarlockVfxLayer layer)
        {
            if (layer?.Renderer == null) return;
            if (Application.isPlaying) UnityEngine.Object.Destroy(layer.Renderer.gameObject);
            else UnityEngine.Object.DestroyImmediate(layer.Renderer.gameObject);
        }

        /// <summary>
        /// A mesh with its renderer and CPU-side vertices, colours and indices. Colours can then be
        /// edited in place and re-sent without touching geometry.
        /// </summary>
        private sealed class Ribbon
        {
            public Mesh Mesh;
            public MeshRenderer Renderer;
            public readonly List<Vector3> V = new List<Vector3>();
            public readonly List<Color32> C = new List<Color32>();
            public readonly List<int> T = new List<int>();
        }

        /// <summary>
        /// One blocked hit: flash, shards and arc around a fixed hit point on the dome, with age in
        /// seconds driving every curve until 0.5 s.
        /// </summary>
        private sealed class Deflect
        {
            public WarlockVfxLayer Spark;
            public readonly WarlockVfxLayer[] Shards = new WarlockVfxLayer[WindwallVeilPhases.ShardCount];
            public Ribbon Arc;
            public Vector3 Hit;
            public Vector3 Tangent;
            public float Since;
        }
    }
}
