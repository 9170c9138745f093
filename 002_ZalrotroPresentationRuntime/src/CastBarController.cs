using System.Collections.Generic;
using Zalrotro.Presentation.Runtime.Vfx;
using Zalrotro.Simulation;
using Zalrotro.Simulation.Grid;
using UnityEngine;
using UnityEngine.UI;

namespace Zalrotro.Presentation.Runtime
{
    /// <summary>
    /// A world-space cast-progress bar + the skill's own name above every
    /// living caster that is casting (the mounted Templar's is raised above its
    /// head). LateUpdate-driven.
    ///
    /// <para>Keyed on <c>EntitySnapshot.IsCasting</c>. Bars are pooled per tracker slot and only
    /// shown/hidden, never destroyed mid-session.</para>
    ///
    /// <para>Every bar's <see cref="Canvas"/> is <see cref="RenderMode.WorldSpace"/>. Every child
    /// rect's own content is authored in pixels and the Canvas root Transform applies one uniform
    /// world-space scale (<see cref="WorldSpaceCanvasScale"/>) to convert it into world units.</para>
    ///
    /// <para>The skill name sits above the bar, tinted by the skill's kind, centered; rebuilt only
    /// when the cast skill changes — never per-frame.</para>
    /// </summary>
    public sealed class CastBarController : MonoBehaviour
    {
        [Tooltip("Assigned by the editor scene-builder script.")]
        public SimulationRunner simulationRunner;

        /// <summary>Any <see cref="IVfxEventSource"/> — preferred over <see cref="simulationRunner"/> when set.</summary>
        public IVfxEventSource galleryEventSource;

        [Tooltip("Height above the ground (world units = Cells) the bar is drawn at, above the player sprite's own head.")]
        public float heightAboveGround = 3.3f;

        [Tooltip("Assigned by the editor scene-builder script. Used so the bar billboards the same way sprites/damage numbers do.")]
        public CameraRigController cameraRig;

        [Tooltip("Assigned by the editor scene-builder script: Nunito ExtraBold (the skill name). Null falls back to the built-in font.")]
        public Font labelFont;

        [Tooltip("keypose-ingame 05: finds the caster's rig so the bar clears the mounted Templar's head. Optional (null = fixed height).")]
        public UnitRigLookup rigLookup;

        /// <summary>World units = Cells — a 200px-wide, 18px-tall Canvas rect at this scale is ~2.6 Cells wide.</summary>
        internal const float WorldSpaceCanvasScale = 0.013f;

        internal const float BarWidth = 200f;
        internal const float BarHeight = 18f;

        // One label Text carries the outline and the fill with no per-segment child scaling.
        private const float LabelHeight = 44f;
        private const int LabelFontSize = 38;

        private const float Padding = 2f;

        // Placeholder colors until per-element bar art exists.
        private static readonly Color TrackColor = new Color(0.10980392f, 0.08627451f, 0.14901961f, 0.8f);
        private static readonly Color TrimColor = new Color(0.87058824f, 0.7372549f, 0.47058824f, 0.85f);
        private static readonly Color FillColor = new Color(0.55f, 0.84f, 0.96f);

        // The label's crisp black outline — never tinted.
        private static readonly Color LabelOutline = new Color(0f, 0f, 0f, 1f);

        private readonly CastOverheadTracker _tracker = new CastOverheadTracker();
        private readonly List<Bar> _bars = new List<Bar>();
        private readonly List<CastOverheadCaster> _casters = new List<CastOverheadCaster>();

        // Per-instance scratch buffer (grown on demand against _bars.Count) instead of a new set
        // allocated every LateUpdate.
        private bool[] _wanted = new bool[0];

        public int PooledBarCount => _bars.Count;

        /// <summary>How many of <see cref="PooledBarCount"/> are currently parented (visible) — the test surface for "expire at the cast's actual end".</summary>
        public int VisibleBarCount
        {
            // Counts pooled bars whose root is active; inactive ones are idle pool slots kept for
            // reuse, not destroyed.
            get
            {
                var n = 0;
                for (var i = 0; i < _bars.Count; i++)
                {
                    if (_bars[i].Root.activeSelf) n++;
                }

                return n;
            }
        }

        /// <summary>The last skill name set on the pooled slot's own label Text, or null for an unbuilt slot.</summary>
        public string LabelTextOfSlot(int slot)
        {
            // Out-of-range slots (including slots never built because the tracker never grew that
            // far) answer null rather than throwing.
            if (slot < 0 || slot >= _bars.Count) return null;

            return _bars[slot].Label.text;
        }

        /// <summary>Whether the pooled slot is currently parented (visible) — same test surface as <see cref="LabelTextOfSlot"/>.</summary>
        public bool IsSlotVisible(int slot)
        {
            // False for any slot outside the pool, so callers may probe slots that were never
            // built.
            return slot >= 0 && slot < _bars.Count && _bars[slot].Root.activeSelf;
        }

        private IVfxEventSource ResolveSource()
        {
            // A set gallery source wins even when the runner is also assigned.
            if (galleryEventSource != null) return galleryEventSource;

            return simulationRunner;
        }

        private void LateUpdate()
        {
            Refresh();
        }

        /// <summary>Public so a test (or the gallery) can drive the tracker + UI sync deterministically without waiting for the next LateUpdate tick.</summary>
        public void Refresh()
        {
            var source = ResolveSource();
            // With no ready source nothing is touched, so bars keep whatever visibility and
            // position they had on the last ready frame.
            if (source == null || !source.IsReady) return;

            _casters.Clear();
            foreach (var snapshot in source.AllEntities)
            {
                // Dead units are dropped even if their snapshot still says casting, so a unit
                // killed mid-cast loses its bar on this pass.
                if (!snapshot.IsCasting || snapshot.IsDead) continue;

                // Prefers the smoothed render position so the bar moves with the drawn sprite; the
                // raw simulation position is only the fallback.
                var renderPosition = source.TryGetRenderPosition(snapshot.Id, out var smoothed) ? smoothed : snapshot.Position;
                _casters.Add(new CastOverheadCaster(snapshot.Id, snapshot.CastingSkillId, snapshot.CastProgress, renderPosition));
            }

            // The tracker assigns each caster a stable slot; the pool below is indexed by those
            // slots, so it must run before any bar is touched.
            _tracker.Update(_casters);

            while (_bars.Count < _tracker.Capacity) _bars.Add(BuildBar(_bars.Count));
            // Grows with four spare entries so a pool that grows by one bar at a time does not
            // reallocate the scratch array every frame.
            if (_wanted.Length < _bars.Count) _wanted = new bool[_bars.Count + 4];
            // Cleared only up to the pool size; entries past it are stale, but no loop here reads
            // them.
            for (var i = 0; i < _bars.Count; i++) _wanted[i] = false;
            // Assumes every active slot is below the tracker's capacity, which the pool was just
            // grown to match.
            for (var i = 0; i < _tracker.Active.Count; i++) _wanted[_tracker.Active[i].Slot] = true;

            for (var i = 0; i < _bars.Count; i++)
            {
                // SetActive is called only on change, so steady frames do not toggle GameObjects.
                if (_bars[i].Root.activeSelf != _wanted[i])
                {
                    _bars[i].Root.SetActive(_wanted[i]);
                }
            }

            // Without a ready camera rig, bars face yaw 0 instead of following the view.
            var cameraYaw = cameraRig != null && cameraRig.IsReady ? cameraRig.YawDegrees : 0f;
            var active = _tracker.Active;
            for (var i = 0; i < active.Count; i++)
            {
                var entry = active[i];
                var bar = _bars[entry.Slot];
                var caster = entry.Caster;

                bar.Transform.position = GridWorldMapping.CellPositionToWorld(
                    caster.Position,
                    source.SampleTerrainHeight(caster.Position) + heightAboveGround * (rigLookup != null ? Mathf.Max(1f, rigLookup.HeightScaleOf(caster.Id)) : 1f));
                // Only yaw is copied, so the bar stays upright and turns with the camera rather
                // than tilting toward it.
                bar.Transform.rotation = Quaternion.Euler(0f, cameraYaw, 0f);

                // Empty at the cast's own first instant ('the bar shows nothing at 0%' — otherwise the
                // minimum fill width would show from the very first frame).
                var barWidth = BarWidth - Padding * 2f;
                // The inner width is 196 px (200 minus 2 px padding each side). Any positive
                // progress shows at least 8 px, so 1% gives 8 rather than 1.96, and 50% gives 98
                // px.
                bar.FillRect.sizeDelta = new Vector2(caster.Progress <= 0f ? 0f : Mathf.Max(8f, barWidth * caster.Progress), 14f);

                // The label text and tint are rebuilt only when the slot's skill changes; a new
                // caster using the same skill in a reused slot keeps the existing label.
                if (bar.LastSkillId != caster.SkillId)
                {
                    bar.LastSkillId = caster.SkillId;
                    bar.Label.text = CastOverheadLabel.TextFor(caster.SkillId);
                    bar.Label.color = KindColor(CastOverheadLabel.KindClassFor(caster.SkillId));
                }
            }
        }

        // The label tint is the ACTIVE skill's own kind ("atk"/"cc"/other), NOT the caster's element.
        internal static Color KindColor(string kindClass)
        {
            // Any kind other than "atk" or "cc", including null, falls through to the default
            // tint.
            switch (kindClass)
            {
                case "atk":
                    return new Color(1f, 0.6039216f, 0.41960785f);
                case "cc":
                    return new Color(0.49803922f, 0.8627451f, 1f);
                default:
                    return new Color(0.60784316f, 0.8901961f, 0.5411765f);
            }
        }

        /// <summary>
        /// Builds one pooled bar, starting inactive. The children are added in draw order: the
        /// track first, then the fill over it, then the trim ring on top.
        /// </summary>
        private Bar BuildBar(int index)
        {
            var barGo = new GameObject(
                $"CastBar_{index}",
                typeof(RectTransform),
                typeof(Canvas));
            // Local placement is kept so the bar is a child of this controller; Refresh then sets
            // its world position directly.
            barGo.transform.SetParent(transform, worldPositionStays: false);

            var canvas = barGo.GetComponent<Canvas>();
            canvas.renderMode = RenderMode.WorldSpace;

            // This sorting order decides the bar's draw order against other world-space canvases.
            canvas.sortingOrder = 6;

            var rect = barGo.GetComponent<RectTransform>();
            // Sized in pixels; the localScale below turns the 200×18 rect into about 2.6×0.23
            // world units.
            rect.sizeDelta = new Vector2(BarWidth, BarHeight);

            barGo.transform.localScale = Vector3.one * WorldSpaceCanvasScale;

            var track = NewImage("Track", barGo.transform, CastBarSprites.Solid, TrackColor);
            Stretch(track.rectTransform);

            var fill = NewImage("Fill", barGo.transform, CastBarSprites.Fill, FillColor);
            var fillRect = fill.rectTransform;
            fillRect.anchorMin = new Vector2(0f, 0.5f);
            fillRect.anchorMax = new Vector2(0f, 0.5f);
            // The left pivot and anchor make the sizeDelta width grow rightward from the 2 px
            // inset, so the fill reads as left-to-right progress.
            fillRect.pivot = new Vector2(0f, 0.5f);
            fillRect.anchoredPosition = new Vector2(Padding, 0f);
            // Starts empty; the 14 px height fits inside the 18 px bar with 2 px of padding above
            // and below.
            fillRect.sizeDelta = new Vector2(0f, 14f);

            var trim = NewImage("Trim", barGo.transform, CastBarSprites.Ring, TrimColor);
            Stretch(trim.rectTransform);

            var label = BuildLabel(barGo.transform, labelFont);

            // Starts hidden; Refresh activates it only while its slot is in use.
            barGo.SetActive(false);

            return new Bar
            {
                Root = barGo,
                Transform = barGo.transform,
                FillRect = fillRect,
                Label = label,
            };
        }

        // An outlined Text anchored just above the bar, built child-scale-1.0 throughout.
        internal static Text BuildLabel(Transform parent, Font font)
        {
            // Builds the skill-name label as a child of the given parent, sitting just above the
            // top edge of the bar.
            var go = new GameObject(
                "Label",
                typeof(RectTransform),
                typeof(Text),
                typeof(Outline));
            go.transform.SetParent(parent, worldPositionStays: false);

            var rect = (RectTransform)go.transform;
            rect.anchorMin = new Vector2(0.5f, 1f);
            rect.anchorMax = new Vector2(0.5f, 1f);
            // The label is anchored to the bar's top centre with a bottom pivot, so it grows
            // upward and sits 2 px above the bar.
            rect.pivot = new Vector2(0.5f, 0f);
            rect.anchoredPosition = new Vector2(0f, 2f);
            rect.sizeDelta = new Vector2(320f, LabelHeight);

            var text = go.GetComponent<Text>();
            // Falls back to Unity's built-in legacy font when no font is assigned.
            text.font = font != null ? font : Resources.GetBuiltinResource<Font>("LegacyRuntime.ttf");
            text.fontSize = LabelFontSize;
            text.fontStyle = FontStyle.Normal;
            text.alignment = TextAnchor.LowerCenter;
            // Overflow in both directions means a long skill name spills past the 320 px rect
            // instead of wrapping or clipping.
            text.horizontalOverflow = HorizontalWrapMode.Overflow;
            text.verticalOverflow = VerticalWrapMode.Overflow;
            // Rich text is off so a skill name is drawn exactly as written, and any markup
            // characters in it show literally.
            text.supportRichText = false;
            text.raycastTarget = false;

            var outline = go.GetComponent<Outline>();
            outline.effectColor = LabelOutline;
            // The outline is offset 2 px right and 2 px down, giving the label a drop-shadowed
            // edge.
            outline.effectDistance = new Vector2(2f, -2f);

            return text;
        }

        private static Image NewImage(string name, Transform parent, Sprite sprite, Color color)
        {
            var go = new GameObject(name, typeof(RectTransform), typeof(Image));
            go.transform.SetParent(parent, worldPositionStays: false);

            var image = go.GetComponent<Image>();
            image.sprite = sprite;
            // Sliced mode lets the track, fill and ring sprites stretch to any width without
            // distorting their borders.
            image.type = Image.Type.Sliced;
            image.color = color;
            // Raycast targets are off so the bars never catch pointer input.
            image.raycastTarget = false;

            return image;
        }

        private static void Stretch(RectTransform rect)
        {
            // Anchors fill the parent and offsets are zero, so the image exactly covers the bar
            // rect.
            rect.anchorMin = Vector2.zero;
            rect.anchorMax = Vector2.one;
            rect.offsetMin = Vector2.zero;
            rect.offsetMax = Vector2.zero;
        }

        /// <summary>
        /// One pooled bar's parts. LastSkillId starts null, so the first cast in a slot always
        /// builds the label.
        /// </summary>
        private sealed class Bar
        {
            public GameObject Root;
            public Transform Transform;
            public RectTransform FillRect;
            public Text Label;
            public string LastSkillId;
        }
    }
}
