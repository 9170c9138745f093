// Stand-in for the Unity engine (UI Toolkit element tree): hierarchy, names/classes, queries, focus, a plain layout; draws nothing.
using System;
using System.Collections.Generic;

namespace UnityEngine.UIElements
{
    public abstract class Focusable : CallbackEventHandler
    {
        public virtual bool focusable { get; set; }
        public abstract FocusController focusController { get; }
        public virtual bool canGrabFocus => focusable;

        public virtual void Focus()
        {
            focusController?.SwitchFocus(canGrabFocus ? this : null);
        }

        public virtual void Blur()
        {
            var fc = focusController;
            if (fc != null && fc.focusedElement == this) fc.SwitchFocus(null);
        }
    }

    public class FocusController
    {
        internal readonly Panel m_Panel;
        internal FocusController(Panel panel) { m_Panel = panel; }

        public Focusable focusedElement { get; private set; }

        /// <summary>
        /// Only a FocusOutEvent and a FocusInEvent are sent here, both right away. Unity also sends
        /// BlurEvent and FocusEvent when focus moves.
        /// </summary>
        internal void SwitchFocus(Focusable next)
        {
            var old = focusedElement;
            if (ReferenceEquals(old, next)) return;
            focusedElement = next;
            if (old is VisualElement o)
            {
                using (var e = FocusOutEvent.GetPooled(o, next)) EventDispatch.Dispatch(e, o);
            }
            if (next is VisualElement n)
            {
                using (var e = FocusInEvent.GetPooled(n, old)) EventDispatch.Dispatch(e, n);
            }
        }

        /// <summary>Drops focus held by an element leaving the panel (or hidden/disabled).</summary>
        internal void ReleaseIfInside(VisualElement subtreeRoot)
        {
            if (focusedElement is VisualElement f && (f == subtreeRoot || subtreeRoot.Contains(f))) SwitchFocus(null);
        }
    }

    public interface IPanel : IDisposable
    {
        VisualElement visualTree { get; }
        FocusController focusController { get; }
        VisualElement Pick(Vector2 point);
    }

    public class VisualElement : Focusable
    {
        private static readonly List<VisualElement> s_Empty = new List<VisualElement>();

        private readonly List<string> m_Classes = new List<string>();
        internal List<VisualElement> m_Children;
        internal VisualElement m_Parent;
        internal Panel m_Panel;
        private readonly InlineStyle m_Style = new InlineStyle();
        private ResolvedStyle m_Resolved;
        private bool m_EnabledSelf = true;
        internal Rect m_Layout;
        internal bool m_LayoutValid;
        internal bool m_RepaintDirty = true;
        private VisualElementStyleSheetSet m_StyleSheets;
        private Scheduler m_Scheduler;

        public VisualElement()
        {
            focusable = false;
            pickingMode = PickingMode.Position;
        }

        public string name { get; set; }

        public object userData { get; set; }
        public string tooltip { get; set; }
        public PickingMode pickingMode { get; set; }
        /// <summary>
        /// The callback is stored but never run in this stub. Unity calls it when the element is
        /// repainted.
        /// </summary>
        public Action<MeshGenerationContext> generateVisualContent { get; set; }
        public IStyle style => m_Style;
        public IResolvedStyle resolvedStyle => m_Resolved ??= new ResolvedStyle(this);
        public VisualElementStyleSheetSet styleSheets => m_StyleSheets ??= new VisualElementStyleSheetSet();
        public IVisualElementScheduler schedule => m_Scheduler ??= new Scheduler(this);
        public IPanel panel => m_Panel;
        public override FocusController focusController => m_Panel?.focusController;

        // ---- enabled / visible ----
        public bool enabledSelf => m_EnabledSelf;

        public bool enabledInHierarchy
        {
            get
            {
                for (var e = this; e != null; e = e.m_Parent)
                    if (!e.m_EnabledSelf) return false;
                return true;
            }
        }

        public void SetEnabled(bool value)
        {
            if (m_EnabledSelf == value) return;
            m_EnabledSelf = value;
            if (!value) m_Panel?.focusController.ReleaseIfInside(this);
        }

        public override bool canGrabFocus
        {
            get
            {
                if (!focusable || m_Panel == null || !enabledInHierarchy) return false;
                for (var e = this; e != null; e = e.m_Parent)
                    if (e.style.display.keyword == StyleKeyword.Undefined && e.style.display.value == DisplayStyle.None) return false;
                return resolvedStyle.visibility == Visibility.Visible;
            }
        }

        // ---- classes ----
        public void AddToClassList(string className)
        {
            if (string.IsNullOrEmpty(className) || m_Classes.Contains(className)) return;
            m_Classes.Add(className);
        }

        public void RemoveFromClassList(string className) => m_Classes.Remove(className);
        public bool ClassListContains(string cls) => m_Classes.Contains(cls);
        public IEnumerable<string> GetClasses() => m_Classes;

        public void EnableInClassList(string className, bool enable)
        {
            if (enable) AddToClassList(className);
            else RemoveFromClassList(className);
        }

        // ---- hierarchy ----
        public virtual VisualElement contentContainer => this;
        public Hierarchy hierarchy => new Hierarchy(this);

        internal VisualElement m_LogicalParent;

        /// <summary>The logical parent: the element Add was called on (a composite, not its content container).</summary>
        public VisualElement parent => m_LogicalParent;

        private VisualElement ResolveContent()
        {
            var cc = contentContainer;
            return cc == null || cc == this ? cc : cc.ResolveContent();
        }

        public void Add(VisualElement child)
        {
            if (child == null) throw new ArgumentNullException(nameof(child));
            var cc = ResolveContent();
            if (cc == null) return;
            cc.hierarchy.Add(child);
            child.m_LogicalParent = this;
        }

        public void Insert(int index, VisualElement element)
        {
            if (element == null) throw new ArgumentNullException(nameof(element));
            var cc = ResolveContent();
            if (cc == null) return;
            cc.hierarchy.Insert(index, element);
            element.m_LogicalParent = this;
        }

        public void Clear() => ResolveContent()?.hierarchy.Clear();
        public int childCount => ResolveContent()?.hierarchy.childCount ?? 0;
        public VisualElement ElementAt(int index) => ResolveContent().hierarchy.ElementAt(index);
        public VisualElement this[int key] => ElementAt(key);
        public IEnumerable<VisualElement> Children() => ResolveContent()?.hierarchy.Children() ?? s_Empty;

        public void RemoveFromHierarchy() => m_Parent?.hierarchy.Remove(this);

        public void BringToFront()
        {
            if (m_Parent == null) return;
            var list = m_Parent.m_Children;
            list.Remove(this);
            list.Add(this);
        }

        public bool Contains(VisualElement child)
        {
            for (var e = child; e != null; e = e.m_Parent)
                if (e.m_Parent == this) return true;
            return false;
        }

        public T GetFirstAncestorOfType<T>() where T : class
        {
            for (var e = m_Parent; e != null; e = e.m_Parent)
                if (e is T t) return t;
            return null;
        }

        public struct Hierarchy
        {
            private readonly VisualElement m_Owner;
            internal Hierarchy(VisualElement owner) { m_Owner = owner; }

            public VisualElement parent => m_Owner.m_Parent;
            public int childCount => m_Owner.m_Children?.Count ?? 0;

            public void Add(VisualElement child) => Insert(childCount, child);

            public void Insert(int index, VisualElement child)
            {
                if (child == null) throw new ArgumentNullException(nameof(child));
                if (child == m_Owner) throw new ArgumentException("Cannot insert element as its own child");
                if (child.m_Parent == m_Owner)
                {
                    int cur = m_Owner.m_Children.IndexOf(child);
                    m_Owner.m_Children.RemoveAt(cur);
                    if (cur < index) index--;
                    m_Owner.m_Children.Insert(Math.Min(Math.Max(index, 0), m_Owner.m_Children.Count), child);
                    return;
                }
                child.RemoveFromHierarchy();
                m_Owner.m_Children ??= new List<VisualElement>();
                if (index < 0 || index > m_Owner.m_Children.Count) throw new ArgumentOutOfRangeException(nameof(index));
                m_Owner.m_Children.Insert(index, child);
                child.m_Parent = m_Owner;
                child.m_LogicalParent = m_Owner;
                child.SetPanel(m_Owner.m_Panel);
            }

            public void Remove(VisualElement child)
            {
                if (child == null) throw new ArgumentNullException(nameof(child));
                if (child.m_Parent != m_Owner) throw new ArgumentException("This VisualElement is not my child");
                RemoveAt(m_Owner.m_Children.IndexOf(child));
            }

            public void RemoveAt(int index)
            {
                var list = m_Owner.m_Children;
                if (list == null || index < 0 || index >= list.Count) throw new ArgumentOutOfRangeException(nameof(index));
                var child = list[index];
                list.RemoveAt(index);
                child.m_Parent = null;
                child.m_LogicalParent = null;
                child.SetPanel(null);
            }

            public void Clear()
            {
                while (childCount > 0) RemoveAt(childCount - 1);
            }

            public VisualElement ElementAt(int index)
            {
                var list = m_Owner.m_Children;
                if (list == null || index < 0 || index >= list.Count) throw new ArgumentOutOfRangeException(nameof(index));
                return list[index];
            }

            public int IndexOf(VisualElement element) => m_Owner.m_Children?.IndexOf(element) ?? -1;
            public IEnumerable<VisualElement> Children() => (m_Owner.m_Children ?? s_Empty).ToArray();
        }

        internal void SetPanel(Panel p)
        {
            if (m_Panel == p) return;
            m_Panel?.focusController.ReleaseIfInside(this);
            SetPanelRecursive(p);
        }

        private void SetPanelRecursive(Panel p)
        {
            m_Panel = p;
            m_LayoutValid = false;
            m_RepaintDirty = true;
            if (m_Children != null) foreach (var c in m_Children.ToArray()) c.SetPanelRecursive(p);
        }

        // ---- events ----
        public override void SendEvent(EventBase e)
        {
            if (e == null) return;
            var target = e.target as VisualElement ?? this;
            EventDispatch.Dispatch(e, target);
        }

        /// <summary>
        /// Only a flag is set, because this stub draws nothing. In Unity, this call schedules a
        /// real repaint of the element.
        /// </summary>
        public void MarkDirtyRepaint() => m_RepaintDirty = true;

        // ---- geometry ----
        public Rect layout => m_Layout;

        /// <summary>
        /// This gives the whole layout size at the origin. Unity's contentRect leaves out padding
        /// and border.
        /// </summary>
        public Rect contentRect => new Rect(0, 0, m_Layout.width, m_Layout.height);

        /// <summary>
        /// The position here is the sum of each ancestor's layout position and translate, minus any
        /// scroll offset. Scale and rotation are ignored, unlike Unity's worldBound, which applies
        /// the element's full transform.
        /// </summary>
        public Rect worldBound
        {
            get
            {
                Vector2 o = WorldOrigin();
                return new Rect(o.x, o.y, m_Layout.width, m_Layout.height);
            }
        }

        internal Vector2 WorldOrigin()
        {
            float x = 0, y = 0;
            for (var e = this; e != null; e = e.m_Parent)
            {
                x += e.m_Layout.x; y += e.m_Layout.y;
                var t = e.TranslatePx();
                x += t.x; y += t.y;
                if (e.m_Parent is ScrollContentContainer sc) { x -= sc.Owner.scrollOffset.x; y -= sc.Owner.scrollOffset.y; }
            }
            return new Vector2(x, y);
        }

        /// <summary>style.translate in pixels (percentages of the own size).</summary>
        internal Vector2 TranslatePx()
        {
            var tr = style.translate;
            if (tr.keyword != StyleKeyword.Undefined) return Vector2.zero;
            float x = tr.value.x.Resolve(m_Layout.width), y = tr.value.y.Resolve(m_Layout.height);
            return new Vector2(float.IsNaN(x) ? 0 : x, float.IsNaN(y) ? 0 : y);
        }

        public Vector2 WorldToLocal(Vector2 p)
        {
            var o = WorldOrigin();
            return new Vector2(p.x - o.x, p.y - o.y);
        }

        /// <summary>Measured size of this element's own content (text), before children.</summary>
        internal virtual Vector2 MeasureOwnContent() => Vector2.zero;

        public override string ToString() => GetType().Name + " " + name;
    }

    /// <summary>Style sheets attached to an element: kept, not applied (no USS here).</summary>
    public sealed class VisualElementStyleSheetSet
    {
        private readonly List<StyleSheet> m_Sheets = new List<StyleSheet>();
        internal VisualElementStyleSheetSet() { }
        public void Add(StyleSheet s) { if (s != null && !m_Sheets.Contains(s)) m_Sheets.Add(s); }
        public bool Contains(StyleSheet s) => m_Sheets.Contains(s);
    }

    /// <summary>The panel: a root element, focus, picking; owned by a PanelSettings (or the default panel).</summary>
    internal sealed class Panel : IPanel
    {
        internal static readonly List<Panel> s_All = new List<Panel>();

        public Panel(PanelSettings settings)
        {
            this.settings = settings;
            focusController = new FocusController(this);
            visualTree = new VisualElement { name = "PanelRoot", pickingMode = PickingMode.Ignore };
            visualTree.SetPanel(this);
            s_All.Add(this);
        }

        public PanelSettings settings { get; }
        public VisualElement visualTree { get; }
        public FocusController focusController { get; }
        public float sortingOrder => settings != null ? settings.sortingOrder : 0f;

        /// <summary>The top-most pickable, shown element under a panel point.</summary>
        public VisualElement Pick(Vector2 point)
        {
            var picked = new List<VisualElement>();
            PickRec(visualTree, point, picked);
            return picked.Count > 0 ? picked[0] : null;
        }

        /// <summary>Front-most first: later siblings draw on top, children above their parent.</summary>
        private static void PickRec(VisualElement e, Vector2 point, List<VisualElement> picked)
        {
            if (e.resolvedStyle.display == DisplayStyle.None) return;
            Rect wb = e.worldBound;
            bool inside = wb.Contains(point);
            if (e.style.overflow.keyword == StyleKeyword.Undefined && e.style.overflow.value == Overflow.Hidden && !inside) return;
            if (e.m_Children != null)
                for (int i = e.m_Children.Count - 1; i >= 0; i--) PickRec(e.m_Children[i], point, picked);
            if (inside && e.pickingMode == PickingMode.Position && e.resolvedStyle.visibility == Visibility.Visible && wb.width > 0 && wb.height > 0)
                picked.Add(e);
        }

        public void Dispose()
        {
            s_All.Remove(this);
            if (settings is not null) PanelSettings.Forget(settings);
        }
    }
}
