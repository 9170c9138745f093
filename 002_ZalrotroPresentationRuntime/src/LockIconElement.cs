using UnityEngine;
using UnityEngine.UIElements;

namespace Zalrotro.Presentation.Runtime
{
    /// <summary>The padlock drawn vectorially — a body with chamfered corners, and a shackle forming
    /// an open arc above it. Code-drawn, never an imported image.</summary>
    public sealed class LockIconElement : VisualElement
    {
        public LockIconElement()
        {
            pickingMode = PickingMode.Ignore;
            AddToClassList("lock-icon");
            generateVisualContent += Draw;
        }

        private static void Draw(MeshGenerationContext mgc)
        {
            // Draw is static, so the element is recovered from the generation context.
            var lockElement = (LockIconElement)mgc.visualElement;
            var rect = lockElement.contentRect;
            // Only the width is checked; a zero height still gives s = 0 and nothing visible is
            // drawn.
            if (rect.width < 1f)
            {
                return;
            }

            var painter = mgc.painter2D;
            // The icon is fitted to a centred square of the shorter side, so it keeps its shape in
            // any rect.
            var s = Mathf.Min(rect.width, rect.height);
            var origin = rect.center - new Vector2(s, s) * 0.5f;

            // Design grid: body x[5,19] y[10,21]; shackle circle centre (12,7) r=4, strap starting
            // at the top of the body.
            Vector2 P(float x, float y) => origin + new Vector2(x, y) * (s / 24f);

            painter.strokeColor = new Color(0.9529412f, 0.9019608f, 0.78431374f, 1f);
            // The line width scales with the 24-unit grid, so the shackle's thickness stays in
            // proportion at every size.
            painter.lineWidth = 2.6f * (s / 24f);
            painter.lineCap = LineCap.Butt;
            painter.BeginPath();
            painter.MoveTo(P(8, 10));
            painter.LineTo(P(8, 7));
            // With y growing downward, 180 to 360 degrees sweeps over the top of the circle and
            // forms the shackle's arch.
            painter.Arc(P(12, 7), 4f * (s / 24f), Angle.Degrees(180f), Angle.Degrees(360f));
            painter.LineTo(P(16, 10));
            painter.Stroke();

            // Body especially: a padlock must read as solid.
            painter.fillColor = new Color(0.9529412f, 0.9019608f, 0.78431374f, 1f);
            painter.BeginPath();
            // Octagon: the body rectangle with each corner chamfered by 2.5 grid units.
            painter.MoveTo(P(5, 12.5f));
            painter.LineTo(P(5, 18.5f));
            painter.LineTo(P(7.5f, 21));
            painter.LineTo(P(16.5f, 21));
            painter.LineTo(P(19, 18.5f));
            painter.LineTo(P(19, 12.5f));
            painter.LineTo(P(16.5f, 10));
            painter.LineTo(P(7.5f, 10));
            painter.ClosePath();
            painter.Fill();
        }
    }
}
