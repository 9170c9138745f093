// Stand-in for the Unity engine (uGUI: RectTransform, Canvas, UnityEngine.UI, EventSystems): state kept, rects and layout groups computed, draws nothing.
using System;
using System.Collections.Generic;
using UnityEngine.Events;
using UnityEngine.EventSystems;

namespace UnityEngine
{
    public enum RenderMode { ScreenSpaceOverlay, ScreenSpaceCamera, WorldSpace }
    public enum HorizontalWrapMode { Wrap, Overflow }
    public enum VerticalWrapMode { Truncate, Overflow }

    /// <summary>A Transform with a rect: anchors, pivot, size; anchoredPosition is read from and written to localPosition as in Unity.</summary>
    public sealed class RectTransform : Transform
    {
        private Vector2 m_AnchorMin = new Vector2(0.5f, 0.5f);
        private Vector2 m_AnchorMax = new Vector2(0.5f, 0.5f);
        private Vector2 m_Pivot = new Vector2(0.5f, 0.5f);
        private Vector2 m_SizeDelta = new Vector2(100f, 100f);

        private Rect ParentRect => parent is RectTransform p ? p.rect : new Rect(0, 0, 0, 0);

        /// <summary>A root screen-space canvas is driven to the screen: size, and pivot at the screen position of the pivot.</summary>
        private void DriveScreenRoot()
        {
            if (parent is RectTransform || gameObject == null) return;
            var c = gameObject.GetComponent<Canvas>();
            if (c == null || c.renderMode == RenderMode.WorldSpace) return;
            m_AnchorMin = m_AnchorMax = Vector2.zero;
            m_SizeDelta = new Vector2(Screen.width, Screen.height);
            m_localPosition = new Vector3(Screen.width * m_Pivot.x, Screen.height * m_Pivot.y, 0);
            m_localRotation = Quaternion.identity;
            m_localScale = Vector3.one;
        }

        private Vector2 AnchorReference()
        {
            Rect pr = ParentRect;
            return new Vector2(
                pr.x + pr.width * Mathf.Lerp(m_AnchorMin.x, m_AnchorMax.x, m_Pivot.x),
                pr.y + pr.height * Mathf.Lerp(m_AnchorMin.y, m_AnchorMax.y, m_Pivot.y));
        }

        public Rect rect
        {
            get
            {
                DriveScreenRoot();
                Rect pr = ParentRect;
                float w = pr.width * (m_AnchorMax.x - m_AnchorMin.x) + m_SizeDelta.x;
                float h = pr.height * (m_AnchorMax.y - m_AnchorMin.y) + m_SizeDelta.y;
                return new Rect(-m_Pivot.x * w, -m_Pivot.y * h, w, h);
            }
        }

        public Vector2 anchoredPosition
        {
            get
            {
                Vector2 r = AnchorReference();
                return new Vector2(m_localPosition.x - r.x, m_localPosition.y - r.y);
            }
            set
            {
                Vector2 r = AnchorReference();
                localPosition = new Vector3(r.x + value.x, r.y + value.y, m_localPosition.z);
            }
        }

        /// <summary>Anchors, pivot and size keep the anchored position (localPosition follows), as in Unity.</summary>
        private void Keep(Action change)
        {
            Vector2 ap = anchoredPosition;
            change();
            anchoredPosition = ap;
        }

        public Vector2 anchorMin { get => m_AnchorMin; set => Keep(() => m_AnchorMin = value); }
        public Vector2 anchorMax { get => m_AnchorMax; set => Keep(() => m_AnchorMax = value); }
        public Vector2 sizeDelta { get => m_SizeDelta; set => Keep(() => m_SizeDelta = value); }
        public Vector2 pivot { get => m_Pivot; set => Keep(() => m_Pivot = value); }

        public Vector2 offsetMin
        {
            get => anchoredPosition - Vector2.Scale(m_SizeDelta, m_Pivot);
            set
            {
                Vector2 offset = value - offsetMin;
                sizeDelta = m_SizeDelta - offset;
                anchoredPosition += Vector2.Scale(offset, Vector2.one - m_Pivot);
            }
        }

        public Vector2 offsetMax
        {
            get => anchoredPosition + Vector2.Scale(m_SizeDelta, Vector2.one - m_Pivot);
            set
            {
                Vector2 offset = value - offsetMax;
                sizeDelta = m_SizeDelta + offset;
                anchoredPosition += Vector2.Scale(offset, m_Pivot);
            }
        }

        public void GetWorldCorners(Vector3[] fourCornersArray)
        {
            // A null or short array returns silently here, whereas Unity logs an error.
            if (fourCornersArray == null || fourCornersArray.Length < 4) return;
            Rect r = rect;
            Matrix4x4 m = localToWorldMatrix;
            fourCornersArray[0] = m.MultiplyPoint(new Vector3(r.xMin, r.yMin, 0));
            fourCornersArray[1] = m.MultiplyPoint(new Vector3(r.xMin, r.yMax, 0));
            fourCornersArray[2] = m.MultiplyPoint(new Vector3(r.xMax, r.yMax, 0));
            fourCornersArray[3] = m.MultiplyPoint(new Vector3(r.xMax, r.yMin, 0));
        }

        /// <summary>The rect in screen pixels (for screen-space overlay canvases world space is screen space).</summary>
        internal Rect ScreenRect()
        {
            var c = new Vector3[4];
            GetWorldCorners(c);
            return Rect.MinMaxRect(Math.Min(c[0].x, c[2].x), Math.Min(c[0].y, c[2].y), Math.Max(c[0].x, c[2].x), Math.Max(c[0].y, c[2].y));
        }

        /// <summary>Layout-group placement: anchors top-left, then position and size along one axis (0 = x, 1 = y down from the top).</summary>
        internal void SetChildAlongAxis(int axis, float pos, float size)
        {
            m_AnchorMin = m_AnchorMax = new Vector2(0, 1);
            var sd = m_SizeDelta;
            if (axis == 0) sd.x = size; else sd.y = size;
            m_SizeDelta = sd;
            var ap = anchoredPosition;
            if (axis == 0) ap.x = pos + size * m_Pivot.x; else ap.y = -pos - size * (1 - m_Pivot.y);
            anchoredPosition = ap;
        }
    }

    [RequireComponent(typeof(RectTransform))]
    public sealed class Canvas : Behaviour
    {
        public RenderMode renderMode { get; set; }
        public int sortingOrder { get; set; }
        public bool overrideSorting { get; set; }

        public Canvas rootCanvas
        {
            get
            {
                Canvas root = this;
                for (var t = transform.parent; t != null; t = t.parent)
                {
                    var c = t.GetComponent<Canvas>();
                    if (c != null && c.enabled) root = c;
                }
                return root;
            }
        }
    }

    public sealed class CanvasGroup : Behaviour
    {
        public float alpha { get; set; } = 1f;
        public bool interactable { get; set; } = true;
        public bool blocksRaycasts { get; set; } = true;
    }

    public class RectOffset
    {
        public RectOffset() { }
        public RectOffset(int left, int right, int top, int bottom) { this.left = left; this.right = right; this.top = top; this.bottom = bottom; }
        public int left { get; set; }
        public int right { get; set; }
        public int top { get; set; }
        public int bottom { get; set; }
        public int horizontal => left + right;
        public int vertical => top + bottom;
    }
}

namespace UnityEngine.EventSystems
{
    public abstract class UIBehaviour : MonoBehaviour
    {
        public virtual bool IsActive() => isActiveAndEnabled;
    }

    public class PointerEventData
    {
        public enum InputButton { Left, Right, Middle }
        public PointerEventData(EventSystem eventSystem) { }
        public Vector2 position { get; set; }
        public InputButton button { get; set; }
        public int clickCount { get; set; }
    }

    public interface IEventSystemHandler { }
    public interface IPointerClickHandler : IEventSystemHandler { void OnPointerClick(PointerEventData eventData); }

    public abstract class BaseInputModule : UIBehaviour { }
    public class StandaloneInputModule : BaseInputModule { }

    /// <summary>The current event system; IsPointerOverGameObject tests the mouse against raycast-target graphics of screen-space canvases.</summary>
    public class EventSystem : UIBehaviour
    {
        private static readonly List<EventSystem> s_Systems = new List<EventSystem>();

        public static EventSystem current => s_Systems.Count > 0 ? s_Systems[0] : null;

        public GameObject currentSelectedGameObject { get; private set; }

        protected virtual void OnEnable()
        {
            if (!s_Systems.Contains(this)) s_Systems.Add(this);
        }

        protected virtual void OnDisable() => s_Systems.Remove(this);

        /// <summary>Selecting another object ends the edit of a focused input field.</summary>
        public void SetSelectedGameObject(GameObject selected)
        {
            var old = currentSelectedGameObject;
            if (old == selected) return;
            currentSelectedGameObject = selected;
            // Only an InputField on the old object is told; no deselect or select events reach
            // other handlers as they do in Unity.
            var f = old != null ? old.GetComponent<UnityEngine.UI.InputField>() : null;
            if (f != null) f.DeactivateInputField();
        }

        public bool IsPointerOverGameObject() => IsPointerOverGameObject(-1);

        /// <summary>
        /// pointerId is ignored and only the mouse position is tested against screen-space
        /// graphics, whereas Unity asks the input module about that pointer.
        /// </summary>
        public bool IsPointerOverGameObject(int pointerId) => UnityEngine.UI.UguiStandIn.RaycastTop(Input.mousePosition) != null;
    }
}

namespace UnityEngine.UI
{
    public class GraphicRaycaster : UIBehaviour { }

    /// <summary>
    /// Has no effect here: a screen-space root canvas stays at one unit per screen pixel, whereas
    /// in Unity the scaler sets the canvas scale.
    /// </summary>
    public class CanvasScaler : UIBehaviour { }

    [RequireComponent(typeof(RectTransform))]
    public abstract class Graphic : UIBehaviour
    {
        public virtual Color color { get; set; } = Color.white;
        public virtual bool raycastTarget { get; set; } = true;
        public RectTransform rectTransform => transform as RectTransform;
    }

    public class Image : Graphic
    {
        public enum Type { Simple, Sliced, Tiled, Filled }
        public Sprite sprite { get; set; }
        public Type type { get; set; }
    }

    public class Text : Graphic
    {
        private string m_Text = string.Empty;

        public virtual string text
        {
            get => m_Text;
            set => m_Text = value ?? string.Empty;
        }

        public Font font { get; set; }
        public int fontSize { get; set; } = 14;
        public FontStyle fontStyle { get; set; }
        public TextAnchor alignment { get; set; }
        public bool supportRichText { get; set; } = true;
        public HorizontalWrapMode horizontalOverflow { get; set; }
        public VerticalWrapMode verticalOverflow { get; set; }
        /// <summary>
        /// Measured by TextMetrics.Measure from the text and fontSize only, so font, fontStyle and
        /// the wrap modes change nothing, unlike Unity's text generator.
        /// </summary>
        internal Vector2 PreferredSize => UnityEngine.UIElements.TextMetrics.Measure(supportRichText ? UnityEngine.UIElements.TextMetrics.StripTags(m_Text) : m_Text, fontSize);
    }

    public class Outline : UIBehaviour
    {
        public Color effectColor { get; set; } = new Color(0f, 0f, 0f, 0.5f);
        public Vector2 effectDistance { get; set; } = new Vector2(1f, -1f);
        public bool useGraphicAlpha { get; set; } = true;
    }

    public class Selectable : UIBehaviour
    {
        public bool interactable { get; set; } = true;
        public Graphic targetGraphic { get; set; }

        /// <summary>Interactable here and in every enclosing CanvasGroup.</summary>
        public bool IsInteractable()
        {
            if (!interactable) return false;
            // Every enclosing enabled CanvasGroup counts, since there is no ignoreParentGroups
            // here; in Unity such a group stops the walk upward.
            for (var t = transform; t != null; t = t.parent)
                foreach (var g in t.GetComponents<CanvasGroup>())
                    if (g.enabled && !g.interactable) return false;
            return true;
        }
    }

    public class Button : Selectable, IPointerClickHandler
    {
        public class ButtonClickedEvent : UnityEvent { }

        public ButtonClickedEvent onClick { get; set; } = new ButtonClickedEvent();

        public virtual void OnPointerClick(PointerEventData eventData)
        {
            if (eventData.button != PointerEventData.InputButton.Left || !IsActive() || !IsInteractable()) return;
            onClick.Invoke();
        }
    }

    public class Slider : Selectable
    {
        public enum Direction { LeftToRight, RightToLeft, BottomToTop, TopToBottom }

        public class SliderEvent : UnityEvent<float> { }

        private float m_Value, m_Min, m_Max = 1f;
        private bool m_WholeNumbers;

        public SliderEvent onValueChanged { get; set; } = new SliderEvent();
        /// <summary>
        /// Only stored: changing value moves neither rect, whereas Unity resizes the fill and
        /// places the handle.
        /// </summary>
        public RectTransform fillRect { get; set; }
        public RectTransform handleRect { get; set; }
        public Direction direction { get; set; }

        public float minValue { get => m_Min; set { m_Min = value; Set(m_Value, true); } }
        public float maxValue { get => m_Max; set { m_Max = value; Set(m_Value, true); } }
        public bool wholeNumbers { get => m_WholeNumbers; set { m_WholeNumbers = value; Set(m_Value, true); } }

        public float value
        {
            get => m_WholeNumbers ? Mathf.Round(m_Value) : m_Value;
            set => Set(value, true);
        }

        public void SetValueWithoutNotify(float input) => Set(input, false);

        private void Set(float input, bool send)
        {
            float v = Mathf.Clamp(input, m_Min, m_Max);
            if (m_WholeNumbers) v = Mathf.Round(v);
            if (m_Value == v) return;
            m_Value = v;
            if (send) onValueChanged.Invoke(v);
        }
    }

    public class InputField : Selectable, IPointerClickHandler
    {
        public enum LineType { SingleLine, MultiLineSubmit, MultiLineNewline }

        public class SubmitEvent : UnityEvent<string> { }

        private string m_Text = string.Empty;

        public SubmitEvent onEndEdit { get; set; } = new SubmitEvent();
        public Text textComponent { get; set; }
        public LineType lineType { get; set; }
        public bool isFocused { get; private set; }

        public string text
        {
            get => m_Text;
            set => SetTextWithoutNotify(value);
        }

        public void SetTextWithoutNotify(string input)
        {
            m_Text = input ?? string.Empty;
            if (textComponent != null) textComponent.text = m_Text;
        }

        public void ActivateInputField()
        {
            if (!IsActive() || !IsInteractable()) return;
            // Focus starts at once here; Unity starts it on the next update.
            isFocused = true;
            if (EventSystem.current != null) EventSystem.current.SetSelectedGameObject(gameObject);
        }

        /// <summary>Leaving the field (Enter, or selecting something else) ends the edit: onEndEdit gets the text.</summary>
        public void DeactivateInputField()
        {
            if (!isFocused) return;
            isFocused = false;
            onEndEdit.Invoke(m_Text);
        }

        public virtual void OnPointerClick(PointerEventData eventData) => ActivateInputField();
    }

    public class LayoutElement : UIBehaviour
    {
        public float minWidth { get; set; } = -1;
        public float minHeight { get; set; } = -1;
        public float preferredWidth { get; set; } = -1;
        public float preferredHeight { get; set; } = -1;
        /// <summary>
        /// There is no flexibleHeight here, so a vertical flexible size comes only from
        /// childForceExpandHeight in Flexible.
        /// </summary>
        public float flexibleWidth { get; set; } = -1;
    }

    public abstract class HorizontalOrVerticalLayoutGroup : UIBehaviour
    {
        public RectOffset padding { get; set; } = new RectOffset();
        public TextAnchor childAlignment { get; set; }
        public float spacing { get; set; }
        public bool childForceExpandWidth { get; set; } = true;
        public bool childForceExpandHeight { get; set; } = true;
        public bool childControlWidth { get; set; } = true;
        public bool childControlHeight { get; set; } = true;
        internal abstract bool vertical { get; }
    }

    public class VerticalLayoutGroup : HorizontalOrVerticalLayoutGroup { internal override bool vertical => true; }
    public class HorizontalLayoutGroup : HorizontalOrVerticalLayoutGroup { internal override bool vertical => false; }

    public class ContentSizeFitter : UIBehaviour
    {
        public enum FitMode { Unconstrained, MinSize, PreferredSize }
        /// <summary>
        /// Only a vertical fit exists here; with no horizontalFit, widths are never fitted.
        /// </summary>
        public FitMode verticalFit { get; set; }
    }

    /// <summary>uGUI's per-frame work: layout groups and size fitters, and raycasts against graphics.</summary>
    internal static class UguiStandIn
    {
        // ---- layout (Vertical/HorizontalLayoutGroup, LayoutElement, ContentSizeFitter, Text preferred size) ----

        public static void LayoutAll()
        {
            // Layout runs for every active root canvas on each call, not only for rects Unity
            // would have marked for rebuild.
            foreach (var canvas in Object.FindObjectsByType<Canvas>(FindObjectsSortMode.None))
            {
                if (!canvas.isActiveAndEnabled || canvas.rootCanvas != canvas) continue;
                Layout(canvas.transform as RectTransform);
            }
        }

        private static IEnumerable<RectTransform> LayoutChildren(RectTransform rt)
        {
            foreach (Transform c in rt)
                if (c is RectTransform r && r.gameObject.activeSelf) yield return r;
        }

        private static float Pref(RectTransform rt, int axis, bool min)
        {
            var le = rt.GetComponent<LayoutElement>();
            if (le != null && le.isActiveAndEnabled)
            {
                float v = axis == 0 ? (min ? le.minWidth : le.preferredWidth) : (min ? le.minHeight : le.preferredHeight);
                // A preferred value set here wins even when it is below the min value, whereas
                // Unity takes the larger of the two.
                if (v >= 0) return v;
                if (!min) { float m = axis == 0 ? le.minWidth : le.minHeight; if (m >= 0) return Math.Max(m, Content(rt, axis, false)); }
            }
            return Content(rt, axis, min);
        }

        private static float Content(RectTransform rt, int axis, bool min)
        {
            var group = rt.GetComponent<HorizontalOrVerticalLayoutGroup>();
            if (group != null && group.isActiveAndEnabled)
            {
                bool along = group.vertical == (axis == 1);
                float total = 0, max = 0;
                int n = 0;
                foreach (var c in LayoutChildren(rt))
                {
                    float p = Pref(c, axis, min);
                    total += p; max = Math.Max(max, p); n++;
                }
                float pad = axis == 0 ? group.padding.horizontal : group.padding.vertical;
                return pad + (along ? total + group.spacing * Math.Max(0, n - 1) : max);
            }
            var text = rt.GetComponent<Text>();
            if (text != null && text.isActiveAndEnabled && !min) return axis == 0 ? text.PreferredSize.x : text.PreferredSize.y;
            return 0;
        }

        private static void Layout(RectTransform rt)
        {
            if (rt == null || !rt.gameObject.activeInHierarchy) return;
            var fitter = rt.GetComponent<ContentSizeFitter>();
            if (fitter != null && fitter.isActiveAndEnabled && fitter.verticalFit != ContentSizeFitter.FitMode.Unconstrained)
            {
                float h = Pref(rt, 1, fitter.verticalFit == ContentSizeFitter.FitMode.MinSize);
                Rect pr = rt.parent is RectTransform p ? p.rect : new Rect(0, 0, 0, 0);
                var sd = rt.sizeDelta;
                sd.y = h - pr.height * (rt.anchorMax.y - rt.anchorMin.y);
                rt.sizeDelta = sd;
            }
            var group = rt.GetComponent<HorizontalOrVerticalLayoutGroup>();
            if (group != null && group.isActiveAndEnabled) Arrange(rt, group);
            foreach (var c in LayoutChildren(rt)) Layout(c);
        }

        private static void Arrange(RectTransform rt, HorizontalOrVerticalLayoutGroup g)
        {
            Rect r = rt.rect;
            float innerW = r.width - g.padding.horizontal, innerH = r.height - g.padding.vertical;
            var kids = new List<RectTransform>(LayoutChildren(rt));
            int along = g.vertical ? 1 : 0, across = 1 - along;
            float innerAlong = along == 0 ? innerW : innerH, innerAcross = across == 0 ? innerW : innerH;
            bool controlAlong = along == 0 ? g.childControlWidth : g.childControlHeight;
            bool controlAcross = across == 0 ? g.childControlWidth : g.childControlHeight;
            bool expandAlong = along == 0 ? g.childForceExpandWidth : g.childForceExpandHeight;
            bool expandAcross = across == 0 ? g.childForceExpandWidth : g.childForceExpandHeight;

            var sizes = new float[kids.Count];
            float used = 0, flex = 0;
            for (int i = 0; i < kids.Count; i++)
            {
                sizes[i] = controlAlong ? Pref(kids[i], along, false) : (along == 0 ? kids[i].rect.width : kids[i].rect.height);
                used += sizes[i];
                float f = Flexible(kids[i], along, expandAlong);
                flex += f;
            }
            used += g.spacing * Math.Max(0, kids.Count - 1);
            float free = innerAlong - used;
            float pos = along == 0 ? g.padding.left : g.padding.top;
            // When children need more than the inner space, free is negative and nothing shrinks,
            // so they overflow; Unity shrinks them toward their minimum sizes.
            if (free > 0 && flex > 0 && controlAlong)
                for (int i = 0; i < kids.Count; i++) sizes[i] += free * Flexible(kids[i], along, expandAlong) / flex;
            else if (free > 0)
                pos += free * AlignFraction(g.childAlignment, along);
            for (int i = 0; i < kids.Count; i++)
            {
                var k = kids[i];
                float crossSize = controlAcross
                    ? (expandAcross || Flexible(k, across, false) > 0 ? innerAcross : Math.Min(innerAcross, Pref(k, across, false)))
                    : (across == 0 ? k.rect.width : k.rect.height);
                float crossPos = (across == 0 ? g.padding.left : g.padding.top) + (innerAcross - crossSize) * AlignFraction(g.childAlignment, across);
                k.SetChildAlongAxis(along, pos, sizes[i]);
                k.SetChildAlongAxis(across, crossPos, crossSize);
                pos += sizes[i] + g.spacing;
            }
        }

        /// <summary>0 start, 0.5 centre, 1 end of a TextAnchor along x (0) or y from the top (1).</summary>
        private static float AlignFraction(TextAnchor a, int axis) => axis == 0 ? ((int)a % 3) * 0.5f : ((int)a / 3) * 0.5f;

        private static float Flexible(RectTransform rt, int axis, bool forceExpand)
        {
            var le = rt.GetComponent<LayoutElement>();
            float f = le != null && le.isActiveAndEnabled && axis == 0 ? le.flexibleWidth : -1;
            if (forceExpand) f = Math.Max(f, 1);
            return Math.Max(0, f);
        }

        // ---- raycasts ----

        /// <summary>Raycast-target graphics under a screen point on enabled screen-space canvases with a GraphicRaycaster, top-most first.</summary>
        public static List<Graphic> RaycastAll(Vector2 screenPoint)
        {
            var hits = new List<(Graphic g, int order, int depth)>();
            foreach (var canvas in Object.FindObjectsByType<Canvas>(FindObjectsSortMode.None))
            {
                // ScreenSpaceCamera canvases are tested like overlay ones, with world corners
                // taken as screen pixels and no camera projection, unlike Unity.
                if (!canvas.isActiveAndEnabled || canvas.rootCanvas != canvas || canvas.renderMode == RenderMode.WorldSpace) continue;
                var raycaster = canvas.GetComponent<GraphicRaycaster>();
                if (raycaster == null || !raycaster.isActiveAndEnabled) continue;
                int depth = 0;
                foreach (var g in canvas.GetComponentsInChildren<Graphic>())
                {
                    depth++;
                    if (!g.isActiveAndEnabled || !g.raycastTarget || !BlocksRaycasts(g)) continue;
                    if (g.rectTransform != null && g.rectTransform.ScreenRect().Contains(screenPoint)) hits.Add((g, canvas.sortingOrder, depth));
                }
            }
            // Hits are ordered by the root canvas's sortingOrder, then by later place in the
            // hierarchy; nested canvases with overrideSorting get no order of their own, unlike
            // Unity.
            hits.Sort((a, b) => a.order != b.order ? b.order.CompareTo(a.order) : b.depth.CompareTo(a.depth));
            return hits.ConvertAll(h => h.g);
        }

        public static Graphic RaycastTop(Vector2 screenPoint)
        {
            var all = RaycastAll(screenPoint);
            return all.Count > 0 ? all[0] : null;
        }

        private static bool BlocksRaycasts(Graphic g)
        {
            // As in IsInteractable, every enclosing group counts, with no ignoreParentGroups.
            for (var t = g.transform; t != null; t = t.parent)
                foreach (var group in t.GetComponents<CanvasGroup>())
                    if (group.enabled && !group.blocksRaycasts) return false;
            return true;
        }
    }
}
