using UnityEngine;

namespace Zalrotro.Presentation.Runtime.Vfx
{
    /// <summary>One half of a broken cast bar: its slab geometry and the part
    /// of the fill it still holds. Geometry only — the sprites, spin, drop and
    /// fade live in the visual.</summary>
    public readonly struct CastBarBreakHalf
    {
        public readonly bool Left;
        /// <summary>Slab width, canvas px.</summary>
        public readonly float Width;
        /// <summary>Slab centre, canvas px, measured from the bar's centre.</summary>
        public readonly float CentreX;
        /// <summary>Width of the fill this half still holds; 0 when the fill does
        /// not reach into this half.</summary>
        public readonly float FillWidth;
        /// <summary>
        /// The fill centre is measured from this half's own centre, not from the bar's centre; it
        /// is 0 when there is no fill.
        /// </summary>
        public readonly float FillCentreX;

        public CastBarBreakHalf(bool left, float width, float centreX, float fillWidth, float fillCentreX)
        {
            Left = left;
            Width = width;
            CentreX = centreX;
            FillWidth = fillWidth;
            FillCentreX = fillCentreX;
        }

        /// <summary>A sliver thinner than half a pixel is not drawn at all.</summary>
        public bool HasFill => FillWidth > 0.5f;
    }

    /// <summary>The interrupted cast bar: its two halves spin apart and drop,
    /// leaving a painted crack behind at the split.
    ///
    /// Pure geometry, clock and colour values — the visual owns the sprites.</summary>
    public static class CastBarBreak
    {
        /// <summary>Halves board in the canvas's own px, x from the bar's centre.</summary>
        public const float CanvasWidth = 200f;
        public const float CanvasHeight = 18f;
        /// <summary>Inset of the fill from the board's edges.</summary>
        public const float Padding = 2f;
        /// <summary>Canvas px → world.</summary>
        public const float CanvasScale = 0.013f;
        /// <summary>Shortest fill drawn once the cast has any progress.</summary>
        public const float MinFillWidth = 8f;

        /// <summary>
        /// The bar height is given in cells; the visual here takes its world anchor from the
        /// caller.
        /// </summary>
        public const float BarHeightCells = 3.3f;
        /// <summary>Left half's width as a fraction of the board.</summary>
        public const float SplitFraction = 0.55f;

        /// <summary>
        /// The spin, drop and separation all peak at TotalSeconds and then hold.
        /// </summary>
        public const float SpinDegrees = 25f;
        public const float DropCells = 0.4f;
        public const float SeparationCells = 0.12f;
        public const float TotalSeconds = 0.45f;
        /// <summary>The fade begins before the motion ends.</summary>
        public const float FadeStartSeconds = 0.15f;
        /// <summary>How long the crack stays visible.</summary>
        public const float CrackSeconds = 0.2f;
        public const float CrackContentCells = 0.5f;
        /// <summary>
        /// These two values feed the crack's canvas size; with a 0.77 fraction the painted crack
        /// spans 0.5 cells.
        /// </summary>
        public const float CrackContentFraction = 0.77f;

        // Sorting above the cast-bar band for the whole bar; the crack draws on top.
        public const int TrackSorting = 6;
        /// <summary>
        /// The fill sorts above the track and the trim above both, so each half layers as track,
        /// fill, trim; the crack draws over everything.
        /// </summary>
        public const int FillSorting = 7;
        public const int TrimSorting = 8;
        public const int CrackSorting = 9;

        /// <summary>The halves' shared axis: the split (x = 10), which is
        /// deliberately NOT the board's centre.</summary>
        public static float SplitX => -100f + CanvasWidth * SplitFraction;

        /// <summary>Fill length in canvas px at a progress.</summary>
        public static float FillLength(float progress)
        {
            // Any progress above zero draws at least 8 px; at 0.5 the fill is 196 × 0.5 = 98 px.
            progress = Mathf.Clamp01(progress);
            return progress <= 0f
                ? 0f
                : Mathf.Max(MinFillWidth, (CanvasWidth - 2f * Padding) * progress);
        }

        /// <summary>Both halves at a cast-progress. The fill is inset by
        /// <see cref="Padding"/> from the board's left edge.</summary>
        public static void Layout(float progress, out CastBarBreakHalf left, out CastBarBreakHalf right)
        {
            const float boardLeft = -CanvasWidth * 0.5f;
            const float boardRight = CanvasWidth * 0.5f;
            var split = SplitX;
            var fillStart = boardLeft + Padding;
            // The fill starts at -98; at progress 0.5 it ends at 0, so all of it lies in the left
            // half (-100..10).
            var fillEnd = fillStart + FillLength(progress);

            left = Half(true, boardLeft, split, fillStart, fillEnd);
            right = Half(false, split, boardRight, fillStart, fillEnd);
        }

        /// <summary>Clips the fill against one half's own x range.</summary>
        private static CastBarBreakHalf Half(bool isLeft, float x0, float x1, float fillStart, float fillEnd)
        {
            var centreX = 0.5f * (x0 + x1);
            // The fill is clipped to this half; for example, a fill ending at 50 puts 40 px in the
            // right half (10..50), centred 25 px left of that half's centre at 55.
            var start = Mathf.Max(fillStart, x0);
            var end = Mathf.Min(fillEnd, x1);
            var width = end - start;
            // Widths of 0.5 px or less are dropped here, the same threshold HasFill uses.
            return width > 0.5f
                ? new CastBarBreakHalf(isLeft, x1 - x0, centreX, width, 0.5f * (start + end) - centreX)
                : new CastBarBreakHalf(isLeft, x1 - x0, centreX, 0f, 0f);
        }

        /// <summary>Quadratic ease-out over the unit interval.</summary>
        private static float EaseOut(float u) => 1f - (1f - u) * (1f - u);

        /// <summary>Spin in degrees, ease-out; positive for the left half.</summary>
        public static float SpinDegreesAt(bool left, float t)
        {
            // The left half turns counter-clockwise and the right half clockwise, so the top edges
            // tip away from the split.
            return (left ? 1f : -1f) * SpinDegrees * EaseOut(Mathf.Clamp01(t / TotalSeconds));
        }

        /// <summary>Downward fall in cells: quadratic, landing at exactly
        /// <see cref="DropCells"/> at the end of the tween.</summary>
        public static float DropAt(float t)
        {
            var u = Mathf.Clamp01(t / TotalSeconds);
            // The drop eases in, like falling: at half the time it is 0.1 cells, a quarter of the
            // full drop.
            return DropCells * u * u;
        }

        /// <summary>Horizontal separation in cells, ease-out; the left half
        /// travels -x, the right +x.</summary>
        public static float SeparationAt(bool left, float t)
        {
            return (left ? -1f : 1f) * SeparationCells * EaseOut(Mathf.Clamp01(t / TotalSeconds));
        }

        /// <summary>Hold at full, then fade linearly to zero over the remaining
        /// <see cref="TotalSeconds"/> − <see cref="FadeStartSeconds"/>.</summary>
        public static float Alpha(float t)
        {
            if (t < 0f)
            {
                return 0f;
            }

            if (t < FadeStartSeconds)
            {
                return 1f;
            }

            // From 0.15 s to 0.45 s alpha falls linearly; at 0.3 s it is 0.5.
            return Mathf.Clamp01(1f - (t - FadeStartSeconds) / (TotalSeconds - FadeStartSeconds));
        }

        /// <summary>The crack fades linearly from full to zero across
        /// <see cref="CrackSeconds"/>.</summary>
        public static float CrackAlpha(float t)
        {
            // The crack is gone by 0.2 s, well before the halves finish at 0.45 s.
            return t < 0f || t >= CrackSeconds ? 0f : 1f - t / CrackSeconds;
        }

        public static bool Finished(float t) => t >= TotalSeconds;

        /// <summary>Dark track, 80% alpha.</summary>
        public static readonly Color TrackColor = new Color(
            28f / 255f, 22f / 255f, 38f / 255f, 0.8f);

        /// <summary>Gold outline.</summary>
        public static readonly Color TrimColor = new Color(
            222f / 255f, 188f / 255f, 120f / 255f, 0.85f);

        /// <summary>Cyan fill body core.</summary>
        public static readonly Color FillColor = new Color(
            0.55f, 0.84f, 0.96f, 1f);
    }

    /// <summary>Two short-lived halves (a track, an inset fill, a trim each) that
    /// spin and drop outward across <see cref="CastBarBreak.TotalSeconds"/>,
    /// with the painted crack at the split as they part.</summary>
    /// <remarks>Track, fill and trim are drawn <see cref="SpriteDrawMode.Sliced"/>
    /// so the painted ends keep their size whatever the half's width.</remarks>
    public sealed class CastBarBreakVisual
    {
        private sealed class HalfView
        {
            public GameObject Root;
            public SpriteRenderer Track;
            public SpriteRenderer Fill;
            public SpriteRenderer Trim;
            public CastBarBreakHalf Layout;
        }

        private readonly GameObject _root;
        private readonly HalfView _left;
        private readonly HalfView _right;
        private readonly WarlockVfxLayer _crack;
        private readonly float _crackX;
        private float _elapsed;

        public GameObject Root => _root;
        public float Elapsed => _elapsed;
        public bool Finished => CastBarBreak.Finished(_elapsed);

        /// <summary>
        /// <paramref name="barWorld"/> is the board centre — the cast bar's
        /// world anchor — and <paramref name="lastProgress"/> the progress the
        /// split is cut at.
        /// </summary>
        public CastBarBreakVisual(Transform parent, Vector3 barWorld, float lastProgress, Quaternion cam)
        {
            _root = new GameObject("CastBarBreak");
            _root.transform.SetParent(parent, false);
            _root.transform.position = barWorld;

            // The cut is fixed at construction, so later progress changes do not affect this
            // break.
            CastBarBreak.Layout(lastProgress, out var leftLayout, out var rightLayout);
            _left = BuildHalf("BarHalfLeft", leftLayout);
            _right = BuildHalf("BarHalfRight", rightLayout);
            // The crack's x is the split converted to world units: 10 × 0.013 = 0.13.
            _crackX = CastBarBreak.SplitX * CastBarBreak.CanvasScale;
            _crack = WarlockVfxLayer.Create("BarCrack", _root.transform,
                "silencing-word", "break_crack.png",
                WarlockVfxLayer.Blend.AdditiveOnTop, false, false, CastBarBreak.CrackSorting);
            // The first pose is placed at once, so nothing shows at the default pose before the
            // first Advance.
            Place(cam);
        }

        private HalfView BuildHalf(string name, CastBarBreakHalf layout)
        {
            var half = new GameObject(name);
            half.transform.SetParent(_root.transform, false);

            var view = new HalfView { Root = half, Layout = layout };
            var material = WarlockVfxLayer.MaterialFor(WarlockVfxLayer.Blend.AlphaOnTop);
            view.Track = NewSliced("Track", half.transform, CastBarSprites.Solid, material, CastBarBreak.TrackSorting,
                layout.Width, CastBarBreak.CanvasHeight, 0f);
            // A half the fill doesn't reach gets no fill renderer, and Tint skips the null.
            if (layout.HasFill)
            {
                view.Fill = NewSliced("Fill", half.transform, CastBarSprites.Fill, material, CastBarBreak.FillSorting,
                    layout.FillWidth, CastBarBreak.CanvasHeight - 2f * CastBarBreak.Padding, layout.FillCentreX);
            }

            view.Trim = NewSliced("Trim", half.transform, CastBarSprites.Ring, material, CastBarBreak.TrimSorting,
                layout.Width, CastBarBreak.CanvasHeight, 0f);
            return view;
        }

        /// <summary>A sliced renderer at the given canvas-px size, offset by
        /// <paramref name="centreX"/> within its half.</summary>
        private static SpriteRenderer NewSliced(string name, Transform parent, Sprite sprite, Material material,
            int sorting, float width, float height, float centreX)
        {
            var renderer = GroundFootprintMarker.CreateUnrotatedWithSprite(
                name, parent, sprite, Color.white, material);
            renderer.drawMode = SpriteDrawMode.Sliced;
            // The size is divided by 100, so a sprite at 100 pixels per unit maps one canvas px to
            // 0.01 units.
            renderer.size = new Vector2(width / 100f, height / 100f);
            renderer.sortingOrder = sorting;

            var transform = renderer.transform;
            transform.localPosition = new Vector3(centreX * CastBarBreak.CanvasScale, 0f, 0f);
            // The 1.3 scale makes the sprites' 0.01 units per px match CanvasScale of 0.013 units
            // per px.
            transform.localScale = Vector3.one * 1.3f;
            return renderer;
        }

        public void Advance(float dt, Quaternion cam)
        {
            // Unlike the burst, dt isn't clamped here; Alpha returns 0 for a negative time.
            _elapsed += dt;
            Place(cam);
        }

        public void Destroy()
        {
            if (_root == null)
            {
                return;
            }

            if (Application.isPlaying)
            {
                Object.Destroy(_root);
            }
            else
            {
                Object.DestroyImmediate(_root);
            }
        }

        private void Place(Quaternion cam)
        {
            var t = _elapsed;
            // Only the camera's yaw is used, so the board stays upright while turning to face the
            // view.
            var facing = Quaternion.Euler(0f, cam.eulerAngles.y, 0f);
            _root.transform.rotation = facing;

            var alpha = CastBarBreak.Alpha(t);
            PlaceHalf(_left, t, alpha);
            PlaceHalf(_right, t, alpha);

            // The crack sits at the split and fades on its own shorter clock.
            var crackAlpha = CastBarBreak.CrackAlpha(t);
            var crackCanvasSize = SilencingWordPhases.Canvas(CastBarBreak.CrackContentCells,
                CastBarBreak.CrackContentFraction);
            _crack.PlaceBillboard(_root.transform.position
                + facing * new Vector3(_crackX, 0f, 0f),
                cam, crackCanvasSize, crackCanvasSize, crackAlpha, 0f);
        }

        private static void PlaceHalf(HalfView h, float t, float alpha)
        {
            var left = h.Layout.Left;
            // Once alpha reaches zero the whole half is switched off instead of drawing it
            // transparent.
            h.Root.SetActive(alpha > 0f);
            if (alpha <= 0f)
            {
                return;
            }

            var drop = CastBarBreak.DropAt(t);
            h.Root.transform.localPosition = new Vector3(
                h.Layout.CentreX * CastBarBreak.CanvasScale + CastBarBreak.SeparationAt(left, t), -drop, 0f);
            h.Root.transform.localRotation = Quaternion.Euler(0f, 0f, CastBarBreak.SpinDegreesAt(left, t));

            Tint(h.Track, CastBarBreak.TrackColor, alpha);
            Tint(h.Fill, CastBarBreak.FillColor, alpha);
            Tint(h.Trim, CastBarBreak.TrimColor, alpha);
        }

        private static void Tint(SpriteRenderer r, Color c, float alpha)
        {
            if (r != null)
            {
                // The fade multiplies each colour's own alpha, so the track stays at 0.8 times the
                // fade.
                r.color = new Color(c.r, c.g, c.b, c.a * alpha);
            }
        }
    }
}
