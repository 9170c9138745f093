using UnityEngine;
using UnityEngine.UIElements;

namespace Zalrotro.Presentation.Runtime
{
    /// <summary>Circular elapsed-time overlay for a skill button. Used for both the targeting delay and
    /// the post-cast recharge, without borders, text, or icons.</summary>
    public sealed class SkillSweepElement : VisualElement
    {
        public enum SweepKind
        {
            Delay = 0,
            Cooldown = 1,
        }

        /// <summary>The sweep is snapped to a 240-step grid; between steps nothing repaints.</summary>
        public const int Steps = 240;
        public static readonly Color DelayShade = new(0.03137255f, 0.023529412f, 0.05490196f, 0.58f);
        public static readonly Color DelayEdge = new(1f, 1f, 1f, 0.30f);
        public static readonly Color CooldownShade = new(0.05490196f, 0.039215688f, 0.13333334f, 0.7f);
        public static readonly Color CooldownTrack = new(0.87058824f, 0.7372549f, 0.47058824f, 0.28f);
        public static readonly Color CooldownGold = new(0.9490196f, 0.7647059f, 0.35686275f, 1f);

        public SweepKind Kind { get; }
        public float Fraction { get; private set; }

        public SkillSweepElement(SweepKind kind)
        {
            Kind = kind;
            // Picking is ignored so the overlay never swallows clicks meant for the button beneath
            // it.
            pickingMode = PickingMode.Ignore;
            style.position = Position.Absolute;
            style.left = 0;
            style.top = 0;
            style.right = 0;
            style.bottom = 0;
            // The overlay starts hidden and only appears once a positive fraction is set.
            style.display = DisplayStyle.None;
            AddToClassList(kind == SweepKind.Delay ? "sweep-delay" : "sweep-cooldown");
            generateVisualContent += Draw;
        }

        public void SetFraction(float fraction)
        {
            fraction = Mathf.Clamp01(fraction);
            // 240ths snapped, but a sliver that is really in play never rounds to exactly zero and
            // quietly vanishes.
            var snapped = Mathf.Round(fraction * Steps) / Steps;
            // Example: 0.001 * 240 rounds to 0, so it is bumped to 1/240 and stays visible.
            if (fraction > 0f && snapped <= 0f)
            {
                snapped = 1f / Steps;
            }

            var visible = snapped > 0f;
            // The display style is written only when visibility actually changes.
            if (visible != (style.display != DisplayStyle.None))
            {
                style.display = visible ? DisplayStyle.Flex : DisplayStyle.None;
            }

            // Repaint is skipped when the snapped value has not moved, so between grid steps no
            // repaint is requested.
            if (Mathf.Approximately(snapped, Fraction))
            {
                return;
            }

            Fraction = snapped;
            MarkDirtyRepaint();
        }

        private void Draw(MeshGenerationContext mgc)
        {
            if (Fraction <= 0f)
            {
                return;
            }

            var rect = contentRect;
            // A degenerate layout, such as before the first layout pass, draws nothing.
            if (rect.width < 1f || rect.height < 1f)
            {
                return;
            }

            var painter = mgc.painter2D;
            if (Kind == SweepKind.Delay)
            {
                DrawDelay(painter, rect, Fraction);
            }
            else
            {
                DrawCooldown(painter, rect, Fraction);
            }
        }

        /// <summary>Targeting delay — clockwise, 12 o'clock.</summary>
        private static void DrawDelay(Painter2D painter, Rect rect, float fraction)
        {
            painter.fillColor = DelayShade;
            painter.BeginPath();
            // A nearly full delay fills the whole rect; a full 360-degree arc would start and end
            // at the same point.
            if (fraction >= 0.999f)
            {
                painter.MoveTo(new Vector2(0f, 0f));
                painter.LineTo(new Vector2(rect.width, 0f));
                painter.LineTo(new Vector2(rect.width, rect.height));
                painter.LineTo(new Vector2(0f, rect.height));
                painter.ClosePath();
                painter.Fill();
                return;
            }

            var c = rect.center;
            // The radius is half the diagonal plus 2 px, so the wedge covers the rectangle's
            // corners and not just an inscribed circle.
            var r = Mathf.Sqrt(rect.width * rect.width + rect.height * rect.height) * 0.5f + 2f;
            // Angles run clockwise from 12 o'clock (-90 degrees) because UI y grows downward.
            // Example: fraction 0.25 ends at 0 degrees, which is 3 o'clock.
            var endDeg = -90f + 360f * fraction;
            painter.MoveTo(c);
            painter.LineTo(c + new Vector2(0f, -r));
            painter.Arc(c, r, Angle.Degrees(-90f), Angle.Degrees(endDeg));
            painter.ClosePath();
            painter.Fill();
            // The leading edge only, with no rim around the button.
            var rad = endDeg * Mathf.Deg2Rad;
            painter.strokeColor = DelayEdge;
            painter.lineWidth = 2f;
            painter.BeginPath();
            painter.MoveTo(c);
            painter.LineTo(c + new Vector2(Mathf.Cos(rad), Mathf.Sin(rad)) * r);
            painter.Stroke();
        }

        /// <summary>Post-cast recharge — a thin gold dial biting BACKWARDS from 12 o'clock over a
        /// dark recessed disc. Reads as "recharging", never as a sweep: the cast is done, and what
        /// is left is just time.</summary>
        private static void DrawCooldown(Painter2D painter, Rect rect, float fraction)
        {
            var c = rect.center;
            // The dial sits inside the button at 38% of its shorter side.
            var r = Mathf.Min(rect.width, rect.height) * 0.38f;
            // The backwards edge of the dial; clamped shy of a full circle so the arc never
            // collapses onto itself.
            fraction = Mathf.Min(fraction, 0.9995f);
            // The arc runs from the ready edge to 270 degrees (12 o'clock), so the remaining part
            // shrinks toward 12 as the fraction falls. Example: fraction 0.25 starts at 180
            // degrees, which is 9 o'clock.
            var readyRad = (-90f + 360f * (1f - fraction)) * Mathf.Deg2Rad;

            // The unrecharged part drops behind a shade.
            painter.fillColor = CooldownShade;
            painter.BeginPath();
            painter.MoveTo(c);
            painter.LineTo(c + new Vector2(Mathf.Cos(readyRad), Mathf.Sin(readyRad)) * r);
            painter.Arc(c, r, Angle.Degrees(-90f + 360f * (1f - fraction)), Angle.Degrees(270f));
            painter.ClosePath();
            painter.Fill();

            // A faint full ring marking the dial's face, so the missing part reads as a dial opening.
            painter.lineCap = LineCap.Butt;
            painter.strokeColor = CooldownTrack;
            painter.lineWidth = 3f;
            painter.BeginPath();
            painter.Arc(c, r, Angle.Degrees(0f), Angle.Degrees(360f));
            painter.Stroke();

            // The arc still to recharge, in gold, biting backwards from 12 o'clock.
            painter.lineCap = LineCap.Round;
            painter.strokeColor = CooldownGold;
            painter.lineWidth = 4.5f;
            painter.BeginPath();
            painter.Arc(c, r, Angle.Degrees(-90f + 360f * (1f - fraction)), Angle.Degrees(270f));
            painter.Stroke();
        }
    }
}
