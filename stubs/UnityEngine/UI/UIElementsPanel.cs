// Stand-in for the Unity engine (UI Toolkit documents, panel settings, style sheets, vector drawing): kept state, draws nothing.
using System.Collections.Generic;

namespace UnityEngine.UIElements
{
    public enum LineCap { Butt, Round }
    public enum LineJoin { Miter, Bevel, Round }
    public enum ArcDirection { Clockwise, CounterClockwise }
    public enum FillRule { NonZero, OddEven }

    public class StyleSheet : ScriptableObject { }

    /// <summary>Settings of one runtime panel; every UIDocument using the same settings shares its panel.</summary>
    public class PanelSettings : ScriptableObject
    {
        // Kept outside the object so an Instantiate'd copy gets a panel of its own.
        private static readonly Dictionary<PanelSettings, Panel> s_Panels = new Dictionary<PanelSettings, Panel>();

        public float match { get; set; }
        public float sortingOrder { get; set; }

        internal Panel panel
        {
            get
            {
                if (!s_Panels.TryGetValue(this, out var p)) s_Panels[this] = p = new Panel(this);
                return p;
            }
        }

        internal static void Forget(PanelSettings settings) => s_Panels.Remove(settings);
    }

    /// <summary>A MonoBehaviour holding one root element on its PanelSettings' panel (a shared default panel when none is set);
    /// disabling the component takes the root off the panel, enabling puts it back.</summary>
    public class UIDocument : MonoBehaviour
    {
        private static PanelSettings s_DefaultSettings;
        internal static readonly Dictionary<VisualElement, UIDocument> s_RootOwner = new Dictionary<VisualElement, UIDocument>();
        private PanelSettings m_PanelSettings;
        private float m_SortingOrder;
        private VisualElement m_Root;

        public PanelSettings panelSettings
        {
            get => m_PanelSettings;
            set
            {
                if (m_PanelSettings == value) return;
                m_PanelSettings = value;
                if (m_Root?.hierarchy.parent != null) Attach();
            }
        }

        public float sortingOrder
        {
            get => m_SortingOrder;
            set
            {
                m_SortingOrder = value;
                if (m_Root?.hierarchy.parent != null) Attach();
            }
        }

        public VisualElement rootVisualElement
        {
            get
            {
                if (m_Root == null)
                {
                    m_Root = new VisualElement { name = gameObject.name + "-container", pickingMode = PickingMode.Ignore };
                    s_RootOwner[m_Root] = this;
                    if (isActiveAndEnabled) Attach();
                }
                return m_Root;
            }
        }

        private PanelSettings EffectiveSettings => m_PanelSettings != null ? m_PanelSettings : s_DefaultSettings ??= ScriptableObject.CreateInstance<PanelSettings>();

        private void OnEnable()
        {
            if (m_Root == null) _ = rootVisualElement;
            else Attach();
        }

        private void OnDisable() => m_Root?.RemoveFromHierarchy();

        private void OnDestroy()
        {
            if (m_Root == null) return;
            m_Root.RemoveFromHierarchy();
            s_RootOwner.Remove(m_Root);
        }

        /// <summary>Puts the root under the panel's tree, kept in sortingOrder (later draws on top).</summary>
        private void Attach()
        {
            var tree = EffectiveSettings.panel.visualTree;
            m_Root.RemoveFromHierarchy();
            int at = 0;
            foreach (var child in tree.hierarchy.Children())
                if (s_RootOwner.TryGetValue(child, out var other) && other.m_SortingOrder <= m_SortingOrder) at = tree.hierarchy.IndexOf(child) + 1;
            tree.hierarchy.Insert(at, m_Root);
        }
    }

    public static class RuntimePanelUtils
    {
        /// <summary>Screen (top-left origin) to panel coordinates; panels here are laid out 1:1 with the screen.</summary>
        public static Vector2 ScreenToPanel(IPanel panel, Vector2 screenPosition) => screenPosition;
    }

    public class MeshGenerationContext
    {
        internal MeshGenerationContext(VisualElement element) { visualElement = element; }
        public VisualElement visualElement { get; }
        public Painter2D painter2D { get; } = new Painter2D();
    }

    /// <summary>Vector path API: keeps its settings and the current path's points; draws nothing.</summary>
    public class Painter2D
    {
        private readonly List<Vector2> m_Path = new List<Vector2>();

        public float lineWidth { get; set; } = 1f;
        public Color strokeColor { get; set; } = Color.black;
        public Color fillColor { get; set; } = Color.white;
        public LineJoin lineJoin { get; set; }
        public LineCap lineCap { get; set; }

        public void BeginPath() => m_Path.Clear();
        public void ClosePath() { if (m_Path.Count > 0) m_Path.Add(m_Path[0]); }
        public void MoveTo(Vector2 pos) => m_Path.Add(pos);
        public void LineTo(Vector2 pos) => m_Path.Add(pos);

        public void Arc(Vector2 center, float radius, Angle startAngle, Angle endAngle, ArcDirection direction = ArcDirection.Clockwise)
        {
            float a = startAngle.ToDegrees() * Mathf.Deg2Rad, b = endAngle.ToDegrees() * Mathf.Deg2Rad;
            m_Path.Add(center + new Vector2(Mathf.Cos(a), Mathf.Sin(a)) * radius);
            m_Path.Add(center + new Vector2(Mathf.Cos(b), Mathf.Sin(b)) * radius);
        }

        public void Stroke() { }
        public void Fill(FillRule fillRule = FillRule.NonZero) { }
    }
}
