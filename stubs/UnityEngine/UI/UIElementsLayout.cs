// Stand-in for the Unity engine (UI Toolkit layout): a plain flex layout from inline styles (no USS), text sized by character count.
using System;
using System.Collections.Generic;

namespace UnityEngine.UIElements
{
    internal static class LayoutEngine
    {
        private static bool Set<T>(IStyleValue<T> v) => v.keyword == StyleKeyword.Undefined;

        private static float Len(StyleLength l, float parent, float fallback)
        {
            if (l.keyword != StyleKeyword.Undefined) return fallback;
            float v = l.value.Resolve(parent);
            return float.IsNaN(v) ? fallback : v;
        }

        private static bool Hidden(VisualElement e) => Set(e.style.display) && e.style.display.value == DisplayStyle.None;
        private static bool Absolute(VisualElement e) => Set(e.style.position) && e.style.position.value == Position.Absolute;

        private static bool IsRow(VisualElement e)
        {
            var d = e.style.flexDirection;
            return Set(d) && (d.value == FlexDirection.Row || d.value == FlexDirection.RowReverse);
        }

        private static bool IsReverse(VisualElement e)
        {
            var d = e.style.flexDirection;
            return Set(d) && (d.value == FlexDirection.RowReverse || d.value == FlexDirection.ColumnReverse);
        }

        /// <summary>Natural size: explicit width/height, else the content (own text/image, flow children stacked).</summary>
        internal static Vector2 Measure(VisualElement e, float parentW, float parentH)
        {
            float w = Len(e.style.width, parentW, float.NaN), h = Len(e.style.height, parentH, float.NaN);
            if (!float.IsNaN(w) && !float.IsNaN(h)) return new Vector2(w, h);
            Vector2 own = e.MeasureOwnContent();
            float innerW = float.IsNaN(w) ? parentW : w, innerH = float.IsNaN(h) ? parentH : h;
            bool row = IsRow(e);
            float sumMain = 0, maxCross = 0;
            if (e.m_Children != null)
            {
                foreach (var c in e.m_Children)
                {
                    if (Hidden(c) || Absolute(c)) continue;
                    Vector2 m = Measure(c, innerW, innerH);
                    // Only marginTop is counted here, both in this sum and in placement; Unity's
                    // layout also applies the other three margins, padding and border widths when
                    // it sizes and places children.
                    float mt = Len(c.style.marginTop, innerW, 0);
                    if (row) { sumMain += m.x; maxCross = Math.Max(maxCross, m.y + mt); }
                    else { sumMain += m.y + mt; maxCross = Math.Max(maxCross, m.x); }
                }
            }
            if (float.IsNaN(w)) w = Math.Max(own.x, row ? sumMain : maxCross);
            if (float.IsNaN(h)) h = Math.Max(own.y, row ? maxCross : sumMain);
            return new Vector2(w, h);
        }

        /// <summary>Places the children of an element whose own box is set: flow children stack (stretched across, flexGrow shares the rest), absolute ones by left/top/right/bottom.</summary>
        internal static void LayoutChildren(VisualElement e, List<(VisualElement, Rect)> changed)
        {
            var kids = e.m_Children;
            if (kids == null || kids.Count == 0) return;
            float innerW = e.m_Layout.width, innerH = e.m_Layout.height;
            bool row = IsRow(e);
            var flow = new List<VisualElement>();
            var sizes = new List<Vector2>();
            float used = 0, grow = 0;
            foreach (var c in kids)
            {
                if (Hidden(c)) { Place(c, new Rect(0, 0, 0, 0), changed); continue; }
                if (Absolute(c)) { PlaceAbsolute(c, innerW, innerH, changed); continue; }
                Vector2 m = Measure(c, innerW, innerH);
                if (row && !Set(c.style.height)) m.y = innerH;
                if (!row && !Set(c.style.width)) m.x = innerW;
                flow.Add(c);
                sizes.Add(m);
                used += row ? m.x : m.y + Len(c.style.marginTop, innerW, 0);
                if (Set(c.style.flexGrow)) grow += Math.Max(0, c.style.flexGrow.value);
            }
            float free = (row ? innerW : innerH) - used;
            // Space is only handed out when free is positive. No shrinking is modelled, so flow
            // children that together overflow the parent keep their measured sizes; Unity's layout
            // also supports flexShrink.
            if (free > 0 && grow > 0)
            {
                for (int i = 0; i < flow.Count; i++)
                {
                    var c = flow[i];
                    if (!Set(c.style.flexGrow) || c.style.flexGrow.value <= 0) continue;
                    float add = free * c.style.flexGrow.value / grow;
                    var m = sizes[i];
                    if (row) m.x += add; else m.y += add;
                    sizes[i] = m;
                }
            }
            // Reversed children are packed from the start edge here, at left or top, with the
            // cursor starting at 0. Unity, as in CSS flexbox, packs row-reverse from the right
            // edge and column-reverse from the bottom edge.
            bool reverse = IsReverse(e);
            float cursor = 0;
            for (int n = 0; n < flow.Count; n++)
            {
                int i = reverse ? flow.Count - 1 - n : n;
                var c = flow[i];
                var m = sizes[i];
                float mt = Len(c.style.marginTop, innerW, 0);
                float x = row ? cursor : 0, y = row ? mt : cursor + mt;
                cursor += row ? m.x : m.y + mt;
                // relative offsets
                x += Set(c.style.left) ? Len(c.style.left, innerW, 0) : -Len(c.style.right, innerW, 0);
                y += Set(c.style.top) ? Len(c.style.top, innerH, 0) : -Len(c.style.bottom, innerH, 0);
                Place(c, new Rect(x, y, m.x, m.y), changed);
            }
        }

        private static void PlaceAbsolute(VisualElement c, float parentW, float parentH, List<(VisualElement, Rect)> changed)
        {
            var s = c.style;
            float l = Len(s.left, parentW, float.NaN), r = Len(s.right, parentW, float.NaN);
            float t = Len(s.top, parentH, float.NaN), b = Len(s.bottom, parentH, float.NaN);
            Vector2 m = Measure(c, parentW, parentH);
            float mt = Len(s.marginTop, parentW, 0);
            float w = Set(s.width) ? m.x : !float.IsNaN(l) && !float.IsNaN(r) ? Math.Max(0, parentW - l - r) : m.x;
            float h = Set(s.height) ? m.y : !float.IsNaN(t) && !float.IsNaN(b) ? Math.Max(0, parentH - t - b - mt) : m.y;
            float x = !float.IsNaN(l) ? l : !float.IsNaN(r) ? parentW - r - w : 0;
            float y = (!float.IsNaN(t) ? t : !float.IsNaN(b) ? parentH - b - h : 0) + mt;
            Place(c, new Rect(x, y, w, h), changed);
        }

        internal static void Place(VisualElement c, Rect r, List<(VisualElement, Rect)> changed)
        {
            Rect old = c.m_Layout;
            c.m_Layout = r;
            if (!c.m_LayoutValid || old != r)
            {
                c.m_LayoutValid = true;
                changed?.Add((c, old));
                c.m_RepaintDirty = true;
            }
            if (Hidden(c)) return;
            LayoutChildren(c, changed);
        }

        /// <summary>Lays a panel's tree out on the screen; each document root fills the panel. Sends GeometryChangedEvent for moved/resized elements.</summary>
        internal static void LayoutPanel(Panel panel, float width, float height)
        {
            var changed = new List<(VisualElement, Rect)>();
            var root = panel.visualTree;
            Rect full = new Rect(0, 0, width, height);
            if (!root.m_LayoutValid || root.m_Layout != full) { changed.Add((root, root.m_Layout)); root.m_LayoutValid = true; }
            root.m_Layout = full;
            if (root.m_Children != null)
                foreach (var doc in root.m_Children.ToArray()) Place(doc, Hidden(doc) ? new Rect(0, 0, 0, 0) : full, changed);
            foreach (var (e, old) in changed)
            {
                if (e.m_Panel != panel) continue;
                using (var evt = GeometryChangedEvent.GetPooled(old, e.m_Layout)) EventDispatch.Dispatch(evt, e);
            }
        }
    }
}
