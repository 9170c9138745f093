using System.Collections.Generic;
using Zalrotro.Server.Net.Protocol;
using UnityEngine;
using UnityEngine.UIElements;

namespace Zalrotro.Presentation.Runtime
{
    /// <summary>
    /// Ping pins: each is a pin with a label at the ping's screen position.
    /// Pure view; every call recomputes positions from its inputs and nothing
    /// accumulates.
    /// </summary>
    public sealed class PingMarkerView
    {
        public const string RootName = "ping-layer";

        public VisualElement Root { get; }
        /// <summary>
        /// Count is the number of pooled markers, including those hidden by the last Bind, not the
        /// number of pings on screen.
        /// </summary>
        public int Count => _markers.Count;

        /// Test seams.
        public VisualElement MarkerAt(int index) => _markers[index].Root;
        public string LabelAt(int index) => _markers[index].Label.text;

        private readonly List<Marker> _markers = new List<Marker>();

        private sealed class Marker
        {
            /// <summary>
            /// null! is used because Build assigns every field before the marker is used.
            /// </summary>
            public VisualElement Root = null!;
            public PinElement Pin = null!;
            public Label Label = null!;
        }

        /// One pin: the round head carries the glyph, the tail points at the spot.
        private sealed class PinElement : VisualElement
        {
            public PingKind Kind
            {
                get => _kind;
                // A repaint is requested only when the kind changes, so rebinding every frame does
                // not redraw unchanged pins.
                set { if (_kind == value) return; _kind = value; MarkDirtyRepaint(); }
            }
            /// <summary>
            /// Careful is only the starting value; Bind sets the real kind before a pin is shown.
            /// </summary>
            private PingKind _kind = PingKind.Careful;

            public PinElement()
            {
                pickingMode = PickingMode.Ignore;
                generateVisualContent += Draw;
            }

            private void Draw(MeshGenerationContext mgc)
            {
                var r = contentRect;
                // Nothing to draw before layout gives the element a size.
                if (r.width <= 0f || r.height <= 0f) return;
                var p = mgc.painter2D;
                p.lineJoin = LineJoin.Round;
                var plum = PingGlyphs.Plum;
                // The head is a circle as wide as the element, so the element must be taller than
                // it is wide to leave room for the tail that runs down to h - 1.
                float w = r.width, h = r.height, d = w;   // circle diameter = width
                // One closed outline — the head circle with its tail pointing down.
                p.fillColor = TintOf(_kind);
                p.strokeColor = plum;
                p.lineWidth = 2f;
                var head = new Vector2(d * 0.5f, d * 0.5f);
                // Inset by the 2-pixel stroke so the outline stays inside the content rect.
                float rr = d * 0.5f - 2f;
                p.BeginPath();
                p.MoveTo(new Vector2(d * 0.5f, h - 1f));                  // tip below the circle
                // 0.93 and 0.37 are about cos and sin of 158°, so the line from the tip meets the
                // circle exactly where the arc starts at 158°. The arc then runs the long way
                // round to 382° (22°) and ClosePath returns to the tip, giving one closed shape
                // that can be filled once.
                p.LineTo(new Vector2(head.x - rr * 0.93f, head.y + rr * 0.37f));
                p.Arc(head, rr, new Angle(158), new Angle(30 + 180 + 172)); // up the far side
                p.ClosePath();
                p.Fill();
                p.Stroke();
                // The ping glyph inside the head circle.
                PingGlyphs.Draw(p, _kind, head, rr * 0.82f, plum, Color.clear, 0);
            }
        }

        private PingMarkerView.Marker Build()
        {
            var marker = new PingMarkerView.Marker();
            marker.Root = new VisualElement { name = "ping-marker", pickingMode = PickingMode.Ignore };
            marker.Root.AddToClassList("ping-marker");
            marker.Pin = new PinElement { name = "ping-pin" };
            marker.Pin.AddToClassList("ping-pin");
            marker.Label = new Label { name = "ping-label", pickingMode = PickingMode.Ignore };
            marker.Label.enableRichText = false;
            marker.Label.AddToClassList("ping-label");
            marker.Label.AddToClassList("font-body");
            marker.Root.Add(marker.Pin);
            marker.Root.Add(marker.Label);
            Root.Add(marker.Root);
            return marker;
        }

        public PingMarkerView()
        {
            Root = new VisualElement { name = RootName, pickingMode = PickingMode.Ignore };
            Root.AddToClassList(RootName);
        }

        /// Idempotent: sync the visible markers, pool-style (no per-frame churn).
        /// <paramref name="items"/> is (kind, label, screen position).
        public void Bind(IReadOnlyList<(PingKind Kind, string Label, Vector2 At)> items)
        {
            while (_markers.Count < items.Count) _markers.Add(Build());
            for (int i = 0; i < _markers.Count; i++)
            {
                var marker = _markers[i];
                bool shown = i < items.Count;
                marker.Root.style.display = shown ? DisplayStyle.Flex : DisplayStyle.None;
                if (!shown) continue;
                var it = items[i];
                marker.Root.style.left = it.At.x;
                marker.Root.style.top = it.At.y;
                marker.Pin.Kind = it.Kind;
                if (marker.Label.text != it.Label) marker.Label.text = it.Label;
            }
        }

        /// The ping's own colour — the same kind tints the wheel uses.
        public static Color TintOf(PingKind kind) => PingGlyphs.TintOf(kind);
    }
}
