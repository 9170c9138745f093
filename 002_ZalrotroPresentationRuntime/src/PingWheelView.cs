/*
 * Shows a four-sector ping picker centred on a given screen point and highlights one sector on
 * request; choosing the sector and sending the ping happen outside this class. The constructor
 * builds a hidden root holding a custom-drawn fan plus one glyph and one label per kind, each
 * placed by fixed offsets from the wheel's centre. Open positions and reveals the root, Close
 * hides it, and both clear the highlight, so Highlighted is null until Highlight is called with a
 * kind. Highlight pushes that kind to the fan, the label classes and the glyph colours together,
 * keeping all three in step.
 */
using System.Collections.Generic;
using Zalrotro.Server.Net.Protocol;
using UnityEngine;
using UnityEngine.UIElements;

namespace Zalrotro.Presentation.Runtime
{
    /// <summary>
    /// The ping picker: four icon-labelled sectors fanned around the cursor.
    /// Pure view — it draws the fan and highlights a sector; the driver picks
    /// the sector and sends the ping.
    /// </summary>
    public sealed class PingWheelView
    {
        public const string RootName = "ping-wheel";
        /// <summary>
        /// Side length of the square wheel. Open subtracts half of it so the centre lands on the
        /// given point, and AddSlice adds half of it so slice offsets are measured from that
        /// centre.
        /// </summary>
        public const float  Size = 250f;

        public VisualElement Root { get; }

        /// <summary>
        /// Keyed by kind so Highlight can walk every slice and compare each key with the
        /// highlighted kind.
        /// </summary>
        private readonly Dictionary<PingKind, Label> _labels = new Dictionary<PingKind, Label>();
        private readonly Dictionary<PingKind, PingGlyphElement> _glyphs = new Dictionary<PingKind, PingGlyphElement>();
        private readonly WheelElement _wheel;

        // Sector offsets from the wheel's centre, laid out like the fan.
        private const float R = 76f;

        public PingWheelView()
        {
            Root = new VisualElement { name = RootName, pickingMode = PickingMode.Ignore };
            Root.AddToClassList(RootName);
            Root.style.display = DisplayStyle.None;

            _wheel = new WheelElement();
            Root.Add(_wheel);
            // Screen y grows downward, so Go sits above the centre, Attack to the right, Help
            // below and Careful to the left.
            AddSlice(PingKind.Go,       Loc.T("ping.go"), 0,  -R);
            AddSlice(PingKind.Attack,   Loc.T("ping.attack"),     R,  0);
            AddSlice(PingKind.Help,     Loc.T("ping.help"),       0,  R);
            AddSlice(PingKind.Careful,  Loc.T("ping.careful"), -R,  0);

            var cap = new Label(Loc.T("ping.wheelHint")) { pickingMode = PickingMode.Ignore };
            cap.enableRichText = false;
            cap.AddToClassList("ping-wheel-cap");
            cap.AddToClassList("font-body");
            Root.Add(cap);
        }

        public bool IsOpen => Root.style.display == DisplayStyle.Flex;
        public PingKind? Highlighted => _wheel.Highlighted;

        private void AddSlice(PingKind kind, string text, float x, float y)
        {
            var glyph = new PingGlyphElement(kind);
            glyph.AddToClassList("ping-wheel-glyph");
            // Example for Go (x 0, y -76): the glyph gets left 125 - 16 = 109 and top 125 - 76 -
            // 13 - 16 = 20. Its label below gets left 65 and top 125 - 76 + 13 - 11 = 51.
            glyph.style.left = Size * 0.5f + x - 16f;
            glyph.style.top  = Size * 0.5f + y - 13f - 16f;
            glyph.Set(kind, PingGlyphs.TintOf(kind), PingGlyphs.Plum);
            Root.Add(glyph);
            _glyphs[kind] = glyph;
            var label = new Label(text) { pickingMode = PickingMode.Ignore };
            label.enableRichText = false;
            label.AddToClassList("ping-wheel-label");
            label.AddToClassList("font-title");
            label.style.left = Size * 0.5f + x - 60f;
            label.style.top  = Size * 0.5f + y + 13f - 11f;
            Root.Add(label);
            _labels[kind] = label;
        }

        /// Idempotent: anchor at the cursor and show.
        public void Open(Vector2 center)
        {
            // Offsetting by half the size puts the wheel's centre on center, not its corner. For
            // example, a cursor at (400, 300) gives left 275 and top 175.
            Root.style.left = center.x - Size * 0.5f;
            Root.style.top  = center.y - Size * 0.5f;
            Root.style.display = DisplayStyle.Flex;
            // Reopening always starts with no sector highlighted.
            Highlight(null);
        }

        public void Highlight(PingKind? kind)
        {
            _wheel.Highlighted = kind;
            foreach (var pair in _labels)
                pair.Value.EnableInClassList("ping-label-on", kind.HasValue && kind.Value == pair.Key);
            foreach (var pair in _glyphs)
            {
                bool on = kind.HasValue && kind.Value == pair.Key;
                // The highlighted glyph uses Plum and clear instead of its tint and Plum. This
                // keeps it distinct on a sector that Draw fills with that same tint.
                pair.Value.Set(pair.Key,
                    on ? PingGlyphs.Plum : PingGlyphs.TintOf(pair.Key),
                    on ? Color.clear : PingGlyphs.Plum);
            }
        }

        public void Close()
        {
            Root.style.display = DisplayStyle.None;
            Highlight(null);
        }

        /// <summary>The fan — four filled sectors, the highlighted one filled
        /// with its kind's tint.</summary>
        private sealed class WheelElement : VisualElement
        {
            private PingKind? _highlighted;
            public PingKind? Highlighted
            {
                get => _highlighted;
                // A repaint is requested only when the value changes, so assigning the same kind
                // again does not trigger one.
                set { if (_highlighted == value) return; _highlighted = value; MarkDirtyRepaint(); }
            }

            public WheelElement()
            {
                pickingMode = PickingMode.Ignore;
                style.position = Position.Absolute;
                style.left = 0; style.top = 0;
                style.width = Size; style.height = Size;
                generateVisualContent += Draw;
            }

            private void Draw(MeshGenerationContext mgc)
            {
                var p = mgc.painter2D;
                var c = new Vector2(Size * 0.5f, Size * 0.5f);
                p.lineJoin = LineJoin.Round;
                // Stroke colour for the neutral sectors and the centre disc; the highlighted
                // sector is stroked with PingGlyphs.Plum instead.
                var plum = new Color(0.7882353f, 0.5529412f, 0.10980392f, 1f);
                var order = new[] { PingKind.Go, PingKind.Attack, PingKind.Help, PingKind.Careful };
                // Neutral sectors first, the highlighted one last so its colour
                // is never painted over by a neighbour's fill.
                for (int pass = 0; pass < 2; pass++)
                {
                    foreach (var kind in order)
                    {
                        bool on = _highlighted.HasValue && _highlighted.Value == kind;
                        // Pass 0 keeps only the unhighlighted kinds and pass 1 only the
                        // highlighted one. With nothing highlighted, pass 1 draws nothing.
                        if (on != (pass == 1)) continue;
                        float mid = PingWheelModel.CenterAngle(kind);
                        p.fillColor = on
                            ? PingGlyphs.TintOf(kind)
                            : new Color(0.23137255f, 0.14117648f, 0.25882354f, 0.94f);
                        p.strokeColor = on ? PingGlyphs.Plum : plum;
                        p.lineWidth = on ? 4f : 3f;
                        // 90° of arc per direction.
                        p.BeginPath();
                        // Starting at the centre makes each sector a closed wedge running from the
                        // centre out to OuterRadius.
                        p.MoveTo(c);
                        p.Arc(c, PingWheelModel.OuterRadius, new Angle(mid - 45f), new Angle(mid + 45f));
                        p.ClosePath();
                        p.Fill();
                        p.Stroke();
                    }
                }
                // Centre disc.
                p.fillColor = new Color(0.16470589f, 0.08627451f, 0.19607843f, 0.96f);
                p.strokeColor = plum;
                p.lineWidth = 3f;
                p.BeginPath();
                // Drawn after the sectors, the disc covers their inner tips out to CenterRadius.
                p.Arc(c, PingWheelModel.CenterRadius, new Angle(0), new Angle(360));
                p.ClosePath();
                p.Fill();
                p.Stroke();
            }
        }
    }
}
