using UnityEngine;
using UnityEngine.UIElements;

namespace Zalrotro.Presentation.Runtime
{
    /// <summary>World-navigation wedge (offscreen arrows): a semantic UI shape, never a pixel-art sprite.
    /// The point leans toward +x; the element's transform rotates it onto the heading. Vector-filled in
    /// UI space so it stays crisp at every scale.</summary>
    public sealed class TriangleElement : VisualElement
    {
        Color _color = Color.white;

        public Color Color
        {
            get => _color;
            set
            {
                // Repaint only on a real change; setting the same colour every frame costs
                // nothing.
                if (_color == value) return;
                _color = value;
                MarkDirtyRepaint();
            }
        }

        public TriangleElement()
        {
            pickingMode = PickingMode.Ignore;
            generateVisualContent += Draw;
        }

        void Draw(MeshGenerationContext mgc)
        {
            // Drawing in content-rect space; a zero or negative size (before first layout or while
            // hidden) draws nothing rather than a degenerate path.
            var rect = contentRect;
            if (rect.width <= 0f || rect.height <= 0f) return;

            var p = mgc.painter2D;
            p.fillColor = _color;
            p.strokeColor = new Color(0.07f, 0.05f, 0.10f, 0.95f);
            p.lineWidth = 2.25f;
            p.lineJoin = LineJoin.Round;
            p.BeginPath();
            // Vertices sit 1.5 units inside the box so the 2.25-wide stroke, centred on the path,
            // stays within the element.
            p.MoveTo(new Vector2(1.5f, 1.5f));
            // The tip is the right-edge midpoint, so a zero rotation points along +x.
            p.LineTo(new Vector2(rect.width - 1.5f, rect.height * 0.5f));
            p.LineTo(new Vector2(1.5f, rect.height - 1.5f));
            p.ClosePath();
            // Fill before stroke so the dark outline is drawn over the fill edge rather than under
            // it.
            p.Fill();
            p.Stroke();
        }
    }
}
