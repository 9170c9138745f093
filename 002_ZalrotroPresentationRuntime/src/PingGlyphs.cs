using Zalrotro.Server.Net.Protocol;
using Zalrotro.Simulation;
using Zalrotro.Simulation.Grid;
using UnityEngine;
using UnityEngine.UIElements;

namespace Zalrotro.Presentation.Runtime
{
    /// <summary>
    /// Authoring atlas for the unified ping system. Filled closed paths and stroked open
    /// ones only; no gradients or effects.
    /// </summary>
    public static class PingGlyphs
    {
        /// <summary>Plum ink, the glyphs' default fill colour.</summary>
        public static readonly Color Plum = new Color(59f / 255f, 36f / 255f, 66f / 255f, 1f);
        /// <summary>
        /// Cream is declared next to Plum but is not read anywhere in this class; callers pass it
        /// in as a fill or outline colour.
        /// </summary>
        public static readonly Color Cream = new Color(253f / 255f, 246f / 255f, 232f / 255f, 1f);

        /// <summary>
        /// Marker tint per kind: General amber, Attack red, Assist green, anything else orange.
        /// </summary>
        public static Color TintOf(PingKind kind)
        {
            // This switch must stay in step with the one in Draw, so that every kind that falls
            // through to the default arm gets the orange tint and the danger glyph together.
            switch (kind)
            {
                case PingKind.Go:
                    return new Color(246f / 255f, 200f / 255f, 74f / 255f, 1f);
                case PingKind.Attack:
                    return new Color(224f / 255f, 72f / 255f, 79f / 255f, 1f);
                case PingKind.Help:
                    return new Color(95f / 255f, 208f / 255f, 138f / 255f, 1f);
                default:
                    return new Color(240f / 255f, 138f / 255f, 44f / 255f, 1f);
            }
        }

        /// <summary>
        /// Draws <paramref name="kind"/> into the box of side <paramref name="s"/> centred at
        /// <paramref name="c"/>: the optional outline first, then the passed fill colour
        /// on top of it.
        /// </summary>
        public static void Draw(Painter2D p, PingKind kind, Vector2 c, float s, Color fill, Color outline, float outlineWidth)
        {
            p.lineJoin = LineJoin.Round;
            p.lineCap = LineCap.Round;
            // Pass 0 draws the outline widened by twice the outline width, and pass 1 draws the
            // fill over it, so the outline only shows as a rim around the fill. Reversing the
            // passes would hide the fill.
            for (int pass = 0; pass < 2; pass++)
            {
                // With no outline width, the outline pass is skipped entirely, so only the fill is
                // drawn.
                if (pass == 0 && outlineWidth <= 0f)
                {
                    continue;
                }
                Color ink = pass == 0 ? outline : fill;
                // The extra width is added to each stroke's width, so every stroke grows by twice
                // the outline width and the rim on each side equals the outline width. For
                // example, a width of 1.6 gives 3.2 extra units.
                float extra = pass == 0 ? outlineWidth * 2f : 0f;
                p.fillColor = ink;
                p.strokeColor = ink;
                // Any kind not named here, including Danger, draws the exclamation glyph.
                switch (kind)
                {
                    case PingKind.Go:
                        DrawGeneral(p, c, s, extra);
                        break;
                    case PingKind.Attack:
                        DrawAttack(p, c, s, extra);
                        break;
                    case PingKind.Help:
                        DrawAssist(p, c, s, extra);
                        break;
                    default:
                        DrawDanger(p, c, s, extra);
                        break;
                }
            }
        }

        private static void DrawGeneral(Painter2D p, Vector2 c, float s, float extra)
        {
            // the pole is a stroked open line, the pennant a filled closed path drawn on top
            Line(p, c, s, -0.38f, -0.78f, -0.38f, 0.8f, 0.2f, extra);
            Poly(p, c, s, new[]
            {
                new Vector2(-0.38f, -0.74f),
                new Vector2(0.72f, -0.34f),
                new Vector2(-0.38f, 0.1f)
            }, extra);
        }

        private static void DrawDanger(Painter2D p, Vector2 c, float s, float extra)
        {
            // an exclamation mark: the stroke above, the dot below
            Line(p, c, s, 0f, -0.72f, 0f, 0.12f, 0.3f, extra);
            Disc(p, c, s, 0f, 0.64f, 0.17f, extra);
        }

        private static void DrawAttack(Painter2D p, Vector2 c, float s, float extra)
        {
            // The three strokes are the blade, the crossguard and the grip. Coordinates are in box
            // units, where 1 equals s, measured from the centre c, with y pointing down.
            Line(p, c, s, -0.28f, 0.28f, 0.62f, -0.62f, 0.26f, extra);
            Line(p, c, s, -0.56f, -0.02f, 0.02f, 0.56f, 0.2f, extra);
            Line(p, c, s, -0.5f, 0.5f, -0.74f, 0.74f, 0.26f, extra);
        }

        private static void DrawAssist(Painter2D p, Vector2 c, float s, float extra)
        {
            // The disc is the palm and the four vertical strokes are the fingers. The last stroke
            // is the thumb, which angles outward to the left.
            Disc(p, c, s, 0f, 0.3f, 0.42f, extra);
            Line(p, c, s, -0.30f, 0.1f, -0.30f, -0.50f, 0.2f, extra);
            Line(p, c, s, -0.1f, 0.1f, -0.1f, -0.72f, 0.2f, extra);
            Line(p, c, s, 0.1f, 0.1f, 0.1f, -0.72f, 0.2f, extra);
            Line(p, c, s, 0.30f, 0.10f, 0.30f, -0.50f, 0.2f, extra);
            Line(p, c, s, -0.38f, 0.36f, -0.70f, 0.02f, 0.2f, extra);
        }

        private static void Line(Painter2D p, Vector2 c, float s, float x0, float y0, float x1, float y1, float width, float extra)
        {
            // Line widths are given as a fraction of s, so a glyph's strokes scale with its box.
            // The outline's extra width is an absolute amount added on top.
            p.lineWidth = width * s + extra;
            p.BeginPath();
            p.MoveTo(c + new Vector2(x0, y0) * s);
            p.LineTo(c + new Vector2(x1, y1) * s);
            p.Stroke();
        }

        private static void Poly(Painter2D p, Vector2 c, float s, Vector2[] pts, float extra)
        {
            // On the fill pass, extra is 0, so the shape gets a 1-unit stroke in the same ink,
            // which softens its edge. On the outline pass, the stroke is the whole rim.
            p.lineWidth = extra > 0f ? extra : 1f;
            p.BeginPath();
            p.MoveTo(c + pts[0] * s);
            for (int i = 1; i < pts.Length; i++)
            {
                p.LineTo(c + pts[i] * s);
            }
            p.ClosePath();
            p.Fill(FillRule.NonZero);
            p.Stroke();
        }

        // a filled, outlined disc
        private static void Disc(Painter2D p, Vector2 c, float s, float x, float y, float r, float extra)
        {
            p.lineWidth = extra > 0f ? extra : 1f;
            p.BeginPath();
            // The arc runs from 0 to 360 degrees, which gives a full circle. ClosePath then seals
            // it so it can be filled.
            p.Arc(c + new Vector2(x, y) * s, r * s, new Angle(0f), new Angle(360f), ArcDirection.Clockwise);
            p.ClosePath();
            p.Fill(FillRule.NonZero);
            p.Stroke();
        }
    }

    /// <summary>
    /// The ping chip's face: draws the current kind's glyph centred in its box.
    /// </summary>
    public sealed class PingGlyphElement : VisualElement
    {
        private PingKind _kind;
        private Color _fill = PingGlyphs.Plum;
        private Color _outline = Color.clear;

        public PingGlyphElement(PingKind kind)
        {
            _kind = kind;
            // Picking is ignored so that the glyph never takes pointer events away from the chip
            // underneath it.
            pickingMode = PickingMode.Ignore;
            generateVisualContent += Draw;
        }

        /// <summary>Re-skins and repaints; a no-op when nothing changed.</summary>
        public void Set(PingKind kind, Color fill, Color outline)
        {
            // The early return avoids queuing a repaint on every frame when callers push the same
            // state again.
            if (_kind == kind && _fill == fill && _outline == outline)
            {
                return;
            }
            _kind = kind;
            _fill = fill;
            _outline = outline;
            MarkDirtyRepaint();
        }

        private void Draw(MeshGenerationContext mgc)
        {
            Rect r = contentRect;
            // A zero-size rect, which happens before layout or when the element is collapsed,
            // would give a degenerate painter call, so it draws nothing.
            if (r.width <= 0f || r.height <= 0f)
            {
                return;
            }
            // With the factor 0.42, the glyph's furthest extent of about 0.8 s stays inside the
            // shorter side. For example, a 50-unit box gives s = 21.
            float s = Mathf.Min(r.width, r.height) * 0.42f;
            PingGlyphs.Draw(mgc.painter2D, _kind, new Vector2(r.width * 0.5f, r.height * 0.5f), s,
                _fill, _outline, _outline.a > 0f ? 1.6f : 0f);
        }
    }

    /// <summary>
    /// The unified quick ping's signpost state chosen at press time: an enemy under the
    /// cursor makes an Attack signpost, an ally a green Assist, anything else a General
    /// one. Client-local: it only picks the signpost sent next, never any authoritative
    /// targeting.
    /// </summary>
    public static class QuickPingResolver
    {
        public static PingKind Resolve(PingOccupant occupant)
        {
            switch (occupant)
            {
                case PingOccupant.Enemy:
                    return PingKind.Attack;
                case PingOccupant.Ally:
                    return PingKind.Help;
                default:
                    return PingKind.Go;
            }
        }

        /// <summary>
        /// The occupant standing on <paramref name="cell"/>, by a scan of the display
        /// state. <paramref name="self"/>'s own team decides friend/foe.
        /// </summary>
        public static PingOccupant Find(WorldState state, EntityId self, Cell cell, out EntityId? entity)
        {
            entity = null;
            EntitySnapshot selfSnap;
            // Without the caller's own snapshot there is no team to compare against, so the method
            // returns nothing rather than guess.
            if (state == null || !state.TryGetEntity(self, out selfSnap))
            {
                return PingOccupant.None;
            }
            foreach (EntitySnapshot snap in state.Entities)
            {
                // The scan returns on the first match in the order of state.Entities. If several
                // entities share a cell, the earliest one listed wins.
                if (snap.CurrentCell != cell)
                {
                    continue;
                }
                // Enemy-kind entities count as foes whatever team they belong to, and their dead
                // flag is not checked.
                if (snap.Kind == EntityKind.EnemyDummy)
                {
                    entity = snap.Id;
                    return PingOccupant.Enemy;
                }
                // The caller's own player and dead players are passed over, so pinging your own
                // cell or a corpse resolves to General.
                if (snap.Kind == EntityKind.Player && !snap.Id.Equals(self) && !snap.IsDead)
                {
                    entity = snap.Id;
                    return snap.Team == selfSnap.Team ? PingOccupant.Ally : PingOccupant.Enemy;
                }
            }
            return PingOccupant.None;
        }
    }

    /// <summary>The unified wheel's geometry: four slots around a centre zone. A hit in
    /// the centre cancels rather than resolving to the slot nearest it.</summary>
    public static class PingWheelModel
    {
        /// <summary>Radius below which a hit on the wheel cancels.</summary>
        public const float CenterRadius = 34f;

        /// <summary>Outer edge of the wheel.</summary>
        public const float OuterRadius = 115f;

        /// <summary>The signpost under a drag offset from the wheel's centre, or null for
        /// the centre cancel zone. North = GENERAL, east = ATTACK, west = DANGER,
        /// south = ASSIST, picked by the dominant axis.</summary>
        public static PingKind? HitTest(float dx, float dy)
        {
            // The distance test comes first, so a hit inside the 34-unit centre cancels even when
            // one axis clearly dominates.
            if ((float)System.Math.Sqrt(dx * dx + dy * dy) < CenterRadius)
            {
                return null;
            }
            // On an exact diagonal tie, the horizontal slot wins. For example, (50, 50) gives
            // Attack.
            if (System.Math.Abs(dx) >= System.Math.Abs(dy))
            {
                return dx >= 0f ? PingKind.Attack : PingKind.Careful;
            }
            // Negative dy is up, in screen coordinates, which is why the test reads as north.
            return dy < 0f ? PingKind.Go : PingKind.Help;
        }

        /// <summary>A kind's slot direction clockwise from east, degrees.</summary>
        public static float CenterAngle(PingKind kind)
        {
            switch (kind)
            {
                case PingKind.Attack:
                    return 0f;
                case PingKind.Help:
                    return 90f;
                case PingKind.Careful:
                    return 180f;
                default:
                    // General and every other kind fall to 270 degrees, which is north because the
                    // angle runs clockwise with y pointing down.
                    return 270f;
            }
        }
    }

    /// <summary>Cell -> compass direction text: eight 45 degree slices around the map
    /// centre, and an elliptical zone in the middle that reads as the centre.</summary>
    public static class PingCompass
    {
        public static string Direction(Cell cell, int width, int height)
        {
            // The +0.5 measures from the cell's centre, so on an even-sized map no cell lands
            // exactly on the map centre.
            double dx = cell.X + 0.5 - width * 0.5;
            double dy = cell.Y + 0.5 - height * 0.5;
            // Dividing by the half extents makes the centre zone elliptical on non-square maps.
            // Max(1, ...) keeps a 0- or 1-wide map from dividing by zero.
            double nx = dx / System.Math.Max(1, width * 0.5);
            double ny = dy / System.Math.Max(1, height * 0.5);
            if (nx * nx + ny * ny < 0.04) // ~20% radius ellipse, centre only
            {
                return "centre";
            }
            double angle = System.Math.Atan2(ny, nx) * 180d / System.Math.PI;
            // The +22.5 centres each 45-degree slice on its direction. The double modulo folds the
            // negative angles from Atan2 into the range 0 to 360. For example, -100 degrees
            // becomes 282.5, which is slice 6, "south".
            int slice = (int)System.Math.Floor(((angle + 22.5) % 360d + 360d) % 360d / 45d);
            // The order follows Atan2's direction with cell y growing north, so index 2, "north",
            // is the slice where y is positive.
            string[] names = { "east", "northeast", "north", "northwest", "west", "southwest", "south", "southeast" };
            return names[slice];
        }
    }
}
